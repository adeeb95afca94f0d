// Stand-in of the game's type Vintagestory.API.Common.InventoryBasePlayer: an inventory that belongs to a player.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public abstract class InventoryBasePlayer : InventoryBase
    {
        protected string playerUID;
        public IPlayer Player => Api?.World?.PlayerByUid(playerUID);
        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api) { this.playerUID = playerUID; }
        protected InventoryBasePlayer(string inventoryID, ICoreAPI api) : base(inventoryID, api) { playerUID = instanceID; }
    }
}
