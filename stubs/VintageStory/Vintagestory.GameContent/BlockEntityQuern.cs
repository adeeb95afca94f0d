// Stand-in of the game's type Vintagestory.GameContent.BlockEntityQuern: the quern block entity.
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
    public class BlockEntityQuern : BlockEntityOpenableContainer
    {
        internal InventoryGeneric inventory = new InventoryGeneric(2, "quern-0", null);
        int quantityPlayersGrinding;
        float inputGrindTime;
        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "quern";
        public ItemSlot InputSlot => inventory[0];
        public ItemSlot OutputSlot => inventory[1];
        public GrindingProperties InputGrindProps => InputSlot.Itemstack?.Collectible?.GrindingProps;
        public float GrindSpeed => quantityPlayersGrinding > 0 ? 1 : 0;
        public bool CanGrind() => InputGrindProps != null;
        /// <summary>
        /// Nothing here registers this as a tick listener, unlike the game's quern, which registers
        /// it on initialising, so grinding never advances.
        /// </summary>
        void Every100ms(float dt)
        {
            if (!CanGrind() || GrindSpeed <= 0) return;
            inputGrindTime += dt;
            if (inputGrindTime >= maxGrindingTime()) { grindInput(); inputGrindTime = 0; }
        }
        /// <summary>Grinds one input item into its ground stack in the output slot, unless the output holds another stack.</summary>
        void grindInput()
        {
            ItemStack ground = InputGrindProps.GroundStack.ResolvedItemstack.Clone();
            if (OutputSlot.Empty) OutputSlot.Itemstack = ground;
            else if (OutputSlot.Itemstack.Collectible.GetMergableQuantity(OutputSlot.Itemstack, ground, EnumMergePriority.AutoMerge) > 0) OutputSlot.Itemstack.StackSize += ground.StackSize;
            else return;
            InputSlot.TakeOut(1);
            InputSlot.MarkDirty();
            OutputSlot.MarkDirty();
        }
        float maxGrindingTime() => 4;
    }
}
