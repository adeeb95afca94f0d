// Stand-in of the game's type Vintagestory.API.Common.ItemSlotCharacter: a worn-gear slot that takes only garments of its clothes category.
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
    public class ItemSlotCharacter : ItemSlot
    {
        public readonly string Category;
        public ItemSlotCharacter(string category, InventoryBase inventory) : base(inventory) { Category = category; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
            => string.Equals(itemstackFromSourceSlot?.Itemstack?.Collectible?.Attributes?["clothescategory"].AsString(), Category, StringComparison.OrdinalIgnoreCase);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool CanTakeFrom(ItemSlot sourceSlot, EnumMergePriority priority = EnumMergePriority.AutoMerge) => base.CanTakeFrom(sourceSlot, priority);
    }
}
