/*
 * Checks and looks up boss anchor points against the live server world. An anchor counts as valid
 * only while a block entity exists at its block position in its dimension, and
 * CleanupInvalidAnchors uses that test to prune a list in place. The other helpers turn an anchor
 * into a spawn point, find one by its friendly id, or pick a random index other than the current
 * one.
 */
using System.Collections.Generic;
using ArcanumLib.Geometry;
using VsQuest.Services;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.BossLifecycle
{
    public class AnchorScanner
    {
        private readonly ICoreServerAPI sapi;

        public AnchorScanner(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public bool IsAnchorValid(IAnchorPoint anchor)
        {
            if (anchor == null || sapi == null) return false;

            // The dimension goes into the BlockPos, so two anchors with the same X, Y and Z in
            // different dimensions are checked separately.
            var pos = new BlockPos(anchor.X, anchor.Y, anchor.Z, anchor.Dimension);
            var be = sapi.World.BlockAccessor.GetBlockEntity(pos);
            return be != null;
        }

        public Vec3d GetSpawnPosition(IAnchorPoint anchor)
        {
            if (anchor == null) return null;
            // YOffset raises only the height. The anchor's dimension is not carried into the
            // returned Vec3d.
            return new Vec3d(anchor.X, anchor.Y + anchor.YOffset, anchor.Z);
        }

        public int CleanupInvalidAnchors(List<IAnchorPoint> anchors)
        {
            if (anchors == null) return 0;
            int removed = 0;
            // The loop walks backwards so that RemoveAt only shifts entries that have already been
            // checked.
            for (int i = anchors.Count - 1; i >= 0; i--)
            {
                if (!IsAnchorValid(anchors[i]))
                {
                    anchors.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public IAnchorPoint FindByFriendlyId(List<IAnchorPoint> anchors, string friendlyId)
        {
            if (anchors == null || string.IsNullOrWhiteSpace(friendlyId)) return null;

            foreach (var a in anchors)
            {
                // The match ignores case, and the first matching anchor in list order wins.
                if (string.Equals(a.FriendlyId, friendlyId, System.StringComparison.OrdinalIgnoreCase))
                    return a;
            }
            return null;
        }

        public int PickAnotherIndex(int currentIndex, int count)
        {
            // With zero or one entries there is no other index to choose, so 0 is returned.
            if (count <= 1) return 0;
            int idx;
            // The draw repeats until it differs from currentIndex. For example, with count 3 and
            // current 1, it retries until it gets 0 or 2.
            do { idx = sapi?.World?.Rand?.Next(count) ?? 0; }
            while (idx == currentIndex);
            return idx;
        }
    }
}
