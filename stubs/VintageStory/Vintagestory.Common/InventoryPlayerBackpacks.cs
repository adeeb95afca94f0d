// Stand-in of the game's type Vintagestory.Common.InventoryPlayerBackpacks: the player's backpack inventory.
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

namespace Vintagestory.Common
{
    public class InventoryPlayerBackpacks : InventoryBasePlayer
    {
        public InventoryPlayerBackpacks(int quantitySlots, string className, string playerUID, ICoreAPI api) : base(quantitySlots, className, playerUID, api) { }
        /// <summary>The first four slots are the bag slots; the rest hold what the bags carry.</summary>
        protected override ItemSlot NewSlot(int slotId) => slotId < 4 ? new ItemSlotBackpack(this) : base.NewSlot(slotId);
    }
}
