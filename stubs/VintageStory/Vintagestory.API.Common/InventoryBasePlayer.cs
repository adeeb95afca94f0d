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
    // The stand-in keeps a player inventory's slots the way InventoryGeneric does, so the player's hotbar, backpack and character inventories are player inventories.
    public abstract class InventoryBasePlayer : InventoryGeneric
    {
        protected string playerUID;
        public IPlayer Player => Api?.World?.PlayerByUid(playerUID);
        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(0, className, playerUID, api) { this.playerUID = playerUID; }
        protected InventoryBasePlayer(string inventoryID, ICoreAPI api) : base(0, inventoryID, api) { playerUID = instanceID; }
        protected InventoryBasePlayer(int quantitySlots, string className, string playerUID, ICoreAPI api, NewSlotDelegate onNewSlot = null) : base(quantitySlots, className, playerUID, api, onNewSlot) { this.playerUID = playerUID; }
    }
}
