// Stand-in of the game's type Vintagestory.Common.PlayerBase: the part of a player common to both sides.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Holds a player's identity, entity, role, groups and inventories; WorldData links its
    /// controls to the entity's on first read, and HasPrivilege also grants any code when the role
    /// lists root.
    /// </summary>
    public abstract class PlayerBase : IPlayer
    {
        public string PlayerUID { get; set; }
        public string PlayerName { get; set; }
        public EntityPlayer Entity { get; set; }
        public PlayerWorldData WorldDataNative = new PlayerWorldData();
        public IWorldPlayerData WorldData { get { WorldDataNative.ControlsOf ??= () => Entity?.Controls; return WorldDataNative; } }
        public PlayerInventoryManager InventoryManagerNative;
        public IPlayerInventoryManager InventoryManager => InventoryManagerNative;
        public IPlayerRole Role { get; set; }
        public string[] Privileges => Role?.Privileges.ToArray() ?? Array.Empty<string>();
        public PlayerGroupMembership[] Groups { get; set; } = Array.Empty<PlayerGroupMembership>();
        public BlockSelection CurrentBlockSelection { get; set; }
        public EntitySelection CurrentEntitySelection { get; set; }
        public List<Entitlement> Entitlements { get; set; } = new List<Entitlement>();
        public bool HasPrivilege(string privilegeCode) => Role != null && (Role.Privileges.Contains(privilegeCode) || Role.Privileges.Contains(Privilege.root));
    }
}
