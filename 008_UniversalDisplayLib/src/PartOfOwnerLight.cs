/*
 * Keeps filler blocks around an owner block in step with the owner's light, on the server only:
 * each offset in held is resolved against owner, and a filler there becomes the dark variant when
 * the owner absorbs light and own counts that position as part of it, otherwise the plain one.
 * Positions without a filler are left alone.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib {
    public static class PartOfOwnerLight {
        public const string DarkCode = "universaldisplaylib:autoboxesfillerdark";

        public static void Match(IWorldAccessor world, BlockPos owner, IAutoBoxesPartOfOwner own, IEnumerable<(int x, int y, int z)> held) {
            if (world == null || world.Side != EnumAppSide.Server || owner == null || own == null || held == null) return;
            var plain = world.GetBlock(new AssetLocation("universaldisplaylib:autoboxesfiller"));
            var dark = world.GetBlock(new AssetLocation(DarkCode));
            if (plain == null || dark == null) return;

            bool ownDark = world.BlockAccessor.GetBlock(owner).LightAbsorption > 0;

            IBlockAccessor ba = null;
            foreach (var h in held) {
                var pos = owner.AddCopy(h.x, h.y, h.z);
                var block = world.BlockAccessor.GetBlock(pos);
                if (block is not BlockAutoBoxesFiller) continue;
                var want = ownDark && own.IsPartOfOwner(pos) ? dark : plain;
                if (block.Id == want.Id) continue;
                // The accessor is created only on the first swap, with relighting on so light
                // follows the exchanged block.
                ba ??= world.GetBlockAccessor(false, true, false, false);
                ba.ExchangeBlock(want.Id, pos);
            }
        }
    }
}
