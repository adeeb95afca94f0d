// Stand-in of the game's type Vintagestory.GameContent.BlockEntityFirepit: the firepit block entity; the stand-in keeps its inventory, temperatures and burn state.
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
    public class BlockEntityFirepit : BlockEntityOpenableContainer
    {
        internal InventorySmelting inventory = new InventorySmelting(null, null);
        public float furnaceTemperature = 20;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "stove";
        public ItemSlot fuelSlot => inventory[0];
        public ItemSlot inputSlot => inventory[1];
        public ItemSlot outputSlot => inventory[2];
        public ItemStack inputStack { get => inputSlot.Itemstack; set => inputSlot.Itemstack = value; }
        public ItemStack outputStack { get => outputSlot.Itemstack; set => outputSlot.Itemstack = value; }
        public bool IsBurning { get; set; }
        public float InputStackTemp { get; set; } = 20;
        public float OutputStackTemp { get; set; } = 20;
        public float enviromentTemperature() => 20;
        public float maxCookingTime() => inputStack == null ? 30f : inputStack.Collectible.CombustibleProps?.MeltingDuration * inputStack.StackSize ?? 30f;
        public EnumIgniteState GetIgnitableState(float secondsIgniting) => fuelSlot.Empty ? EnumIgniteState.NotIgnitablePreventDefault : secondsIgniting > 3 ? EnumIgniteState.IgniteNow : EnumIgniteState.Ignitable;
        public static InFirePitProps GetRenderProps(ItemStack contentStack) => contentStack?.ItemAttributes?["inFirePitProps"].AsObject<InFirePitProps>();
    }
}
