// Stand-in of the game's type Vintagestory.GameContent.BlockEntityForge: the forge block entity: fuel, a work item and its heat; the stand-in keeps the state its callers read.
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
    public class BlockEntityForge : BlockEntity
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(2, "forge-0", null);
        public InventoryGeneric Inventory => inventory;
        public ItemSlot FuelSlot => inventory[0];
        public ItemSlot WorkItemSlot => inventory[1];
        public ItemStack WorkItemStack => WorkItemSlot.Itemstack;
        public float FuelLevel { get; set; }
        public bool IsBurning { get; set; }
        public bool IsHot => IsBurning;
        public bool CanIgnite => !IsBurning && FuelLevel > 0;
        public float BurnRate => 1f / 90f;
        public int MaxTemperature => 1100;
        public float MaxExtraHeatRate => 1f;
        public void TryIgnite() { if (CanIgnite) { IsBurning = true; MarkDirty(); } }
    }
}
