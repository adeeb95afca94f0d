// Stand-in of the game's type Vintagestory.Common.ItemSlotCharacter: a worn-gear slot that takes only garments of its clothes category.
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
    public class ItemSlotCharacter : ItemSlot
    {
        public readonly string Category;
        public ItemSlotCharacter(string category, InventoryBase inventory) : base(inventory) { Category = category; }
        public override bool CanHold(ItemSlot sourceSlot)
            => string.Equals(sourceSlot?.Itemstack?.Collectible?.Attributes?["clothescategory"].AsString(), Category, StringComparison.OrdinalIgnoreCase);
    }
}
