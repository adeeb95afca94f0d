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
    }
}
