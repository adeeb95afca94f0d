/*
 * Remembers up to 16384 block positions flagged as placed, each answerable once: MarkPlaced
 * records a packed position key in a set plus an insertion-order queue, and ConsumeIfPlaced
 * reports and forgets it.
 */
using Vintagestory.API.MathTools;
using System.Collections.Generic;

namespace VsQuest
{
    internal static class PlayerPlacedBlockTracker
    {
        private static readonly HashSet<long> marked = new HashSet<long>();
        private static readonly Queue<long> order = new Queue<long>();
        private const int MaxEntries = 16384;

        private static long Key(BlockPos pos)
        {
            // Packs the low 26 bits of X and Z and the low 12 bits of Y into one long; e.g. X=1,
            // Y=5, Z=2 gives 2^38 + 2·4096 + 5 = 274877915141.
            return ((long)(pos.X & 0x3FFFFFF) << 38) | ((long)(pos.Z & 0x3FFFFFF) << 12) | (pos.Y & 0xFFF);
        }

        public static void MarkPlaced(BlockPos pos)
        {
            if (pos == null) return;
            long key = Key(pos);
            // A position already marked is not queued again.
            if (!marked.Add(key)) return;
            order.Enqueue(key);
            // Past the cap, the oldest keys are evicted first.
            while (order.Count > MaxEntries)
            {
                var removed = order.Dequeue();
                marked.Remove(removed);
            }
        }

        public static bool ConsumeIfPlaced(BlockPos pos)
        {
            if (pos == null) return false;
            return marked.Remove(Key(pos));
        }
    }
}
