// Stand-in of the game's type Vintagestory.GameContent.BlockEntityIngotMold: the ingot mold block entity: one or two molds, each filled with one metal.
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
    public class BlockEntityIngotMold : BlockEntity, ILiquidMetalSink
    {
        public ItemStack MoldLeft, MoldRight;
        public ItemStack ContentsLeft, ContentsRight;
        public int FillLevelLeft, FillLevelRight;
        public bool ShatteredLeft, ShatteredRight;
        public int QuantityMolds = 1;
        public bool IsRightSideSelected;
        /// <summary>Saves both halves: the molds, their metal and fill, whether shattered, and how many molds stand here.</summary>
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetItemstack("moldLeft", MoldLeft); tree.SetItemstack("moldRight", MoldRight);
            tree.SetItemstack("contentsLeft", ContentsLeft); tree.SetItemstack("contentsRight", ContentsRight);
            tree.SetInt("fillLevelLeft", FillLevelLeft); tree.SetInt("fillLevelRight", FillLevelRight);
            tree.SetBool("shatteredLeft", ShatteredLeft); tree.SetBool("shatteredRight", ShatteredRight);
            tree.SetInt("quantityMolds", QuantityMolds);
        }
        /// <summary>Reads back what ToTreeAttributes wrote, the stacks resolved in the world given.</summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            ItemStack Read(string key) { var stack = tree.GetItemstack(key); stack?.ResolveBlockOrItem(worldForResolving); return stack; }
            MoldLeft = Read("moldLeft"); MoldRight = Read("moldRight");
            ContentsLeft = Read("contentsLeft"); ContentsRight = Read("contentsRight");
            FillLevelLeft = tree.GetInt("fillLevelLeft"); FillLevelRight = tree.GetInt("fillLevelRight");
            ShatteredLeft = tree.GetBool("shatteredLeft"); ShatteredRight = tree.GetBool("shatteredRight");
            QuantityMolds = tree.GetInt("quantityMolds", 1);
        }
        public bool CanReceiveAny => !ShatteredLeft && FillLevelLeft < 100 || QuantityMolds > 1 && !ShatteredRight && FillLevelRight < 100;
        public bool CanReceive(ItemStack metal) => IsRightSideSelected ? ContentsRight == null || ContentsRight.Collectible == metal?.Collectible : ContentsLeft == null || ContentsLeft.Collectible == metal?.Collectible;
        public void BeginFill(Vec3d hitPosition) { IsRightSideSelected = QuantityMolds > 1 && hitPosition.X >= 0.5; }
        public void ReceiveLiquidMetal(ItemStack metal, ref int amount, float temperature)
        {
            if (!CanReceive(metal)) return;
            if (IsRightSideSelected) { ContentsRight ??= metal.Clone(); int take = Math.Min(amount, 100 - FillLevelRight); FillLevelRight += take; amount -= take; }
            else { ContentsLeft ??= metal.Clone(); int take = Math.Min(amount, 100 - FillLevelLeft); FillLevelLeft += take; amount -= take; }
            MarkDirty();
        }
        public void OnPourOver() { }
        /// <summary>The full ingot of the half hit (the right one where two molds stand and the hit is at x 0.5 or more) goes to the player.</summary>
        bool TryTakeIngot(IPlayer byPlayer, Vec3d hitPosition)
        {
            bool right = QuantityMolds > 1 && hitPosition.X >= 0.5;
            var contents = right ? ContentsRight : ContentsLeft;
            if (contents == null || (right ? FillLevelRight : FillLevelLeft) < 100) return false;
            var ingot = contents.Clone(); ingot.StackSize = 1;
            byPlayer.InventoryManager.TryGiveItemstack(ingot);
            if (right) { ContentsRight = null; FillLevelRight = 0; } else { ContentsLeft = null; FillLevelLeft = 0; }
            MarkDirty();
            return true;
        }
        /// <summary>A second ingot mold from the player's hand goes beside the first.</summary>
        bool TryPutMold(IPlayer byPlayer)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (QuantityMolds > 1 || slot.Itemstack?.Block is not BlockIngotMold) return false;
            MoldRight = slot.TakeOut(1); QuantityMolds = 2;
            slot.MarkDirty(); MarkDirty();
            return true;
        }
        /// <summary>Where two molds stand, the empty one of the half hit goes to the player; the other stays as the one mold.</summary>
        bool TryTakeMold(IPlayer byPlayer, Vec3d hitPosition)
        {
            bool right = hitPosition.X >= 0.5;
            if (QuantityMolds < 2 || (right ? FillLevelRight : FillLevelLeft) > 0) return false;
            byPlayer.InventoryManager.TryGiveItemstack((right ? MoldRight : MoldLeft)?.Clone() ?? new ItemStack(Block));
            if (!right) { MoldLeft = MoldRight; ContentsLeft = ContentsRight; FillLevelLeft = FillLevelRight; ShatteredLeft = ShatteredRight; }
            MoldRight = null; ContentsRight = null; FillLevelRight = 0; ShatteredRight = false; QuantityMolds = 1;
            MarkDirty();
            return true;
        }
    }
}
