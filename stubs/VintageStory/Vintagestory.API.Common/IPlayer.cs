// Stand-in of the game's type Vintagestory.API.Common.IPlayer: a player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
        string[] Privileges { get; }
        IPlayerRole Role { get; set; }
        PlayerGroupMembership[] Groups { get; }
        BlockSelection CurrentBlockSelection { get; }
        EntitySelection CurrentEntitySelection { get; }
        bool HasPrivilege(string privilegeCode);
        /// <summary>
        /// This stub defaults to null; the game's interface leaves it to each player class.
        /// </summary>
        List<Entitlement> Entitlements => null;
    }
}
