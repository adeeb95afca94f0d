// Stand-in of the game's type Vintagestory.GameContent.BlockMultiblock: a filler part of a multiblock, pointing back at its core block.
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
    public class BlockMultiblock : Block
    {
        /// <summary>Offset from this part to the core block.</summary>
        public Vec3i OffsetInv = new Vec3i(0, 0, 0);
        // The variants dx/dy/dz (n for minus, p for plus) give this part's offset from the core block.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            int V(string k) => Variant.TryGetValue(k, out var s) ? int.Parse(s.Replace("n", "-").Replace("p", "")) : 0;
            if (Variant.ContainsKey("dx") || Variant.ContainsKey("dy") || Variant.ContainsKey("dz")) OffsetInv = new Vec3i(-V("dx"), -V("dy"), -V("dz"));
        }
        // Breaking a part is forwarded to a core block that takes multiblock breaking.
        public override float OnGettingBroken(IPlayer player, BlockSelection blockSel, ItemSlot itemslot, float remainingResistance, float dt, int counter)
            => api.World.BlockAccessor.GetBlock(blockSel.Position.AddCopy(OffsetInv)) is IMultiBlockBlockBreaking main
                ? main.MBOnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter, OffsetInv)
                : base.OnGettingBroken(player, blockSel, itemslot, remainingResistance, dt, counter);
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            if (world.BlockAccessor.GetBlock(pos.AddCopy(OffsetInv)) is IMultiBlockBlockBreaking main)
                main.MBOnBlockBroken(world, pos, OffsetInv, byPlayer, dropQuantityMultiplier);
            else base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
        }
    }
}
