// Stand-in of the game's type Vintagestory.GameContent.InventorySmelting: the firepit's inventory: fuel, input, output and four cooking slots.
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

namespace Vintagestory.GameContent
{
    public class InventorySmelting : InventoryGeneric, ISlotProvider
    {
        /// <summary>The position of the firepit or stove that holds this inventory.</summary>
        BlockPos pos;
        public InventorySmelting(string inventoryID, ICoreAPI api) : base(7, inventoryID, api) { }
        /// <summary>The cooking slots (3..6) hold as much as the cooking container in the input slot takes, one item each, or nothing without one.</summary>
        void updateStorageTypeFromContainer(ItemStack stack)
        {
            int size = stack?.Collectible is BlockCookingContainer ? stack.ItemAttributes?["maxContainerSlotStackSize"].AsInt(6) ?? 6 : 0;
            for (int i = 3; i < Count; i++) this[i].MaxSlotStackSize = size;
        }
        public ItemSlot[] Slots => slots.Skip(3).ToArray();
    }
}
