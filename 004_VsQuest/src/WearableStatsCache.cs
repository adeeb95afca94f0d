using System.Collections.Generic;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// Per-player stat totals computed from the worn items, kept until the equipment or the rune
    /// bonuses change (InvalidateCache).
    /// </summary>
    public static class WearableStatsCache
    {
        private static readonly Dictionary<long, Dictionary<string, float>> cache = new Dictionary<long, Dictionary<string, float>>();

        public static bool TryGet(EntityPlayer player, out Dictionary<string, float> stats)
        {
            stats = null;
            if (player == null) return false;
            lock (cache) return cache.TryGetValue(player.EntityId, out stats);
        }

        public static void Set(EntityPlayer player, Dictionary<string, float> stats)
        {
            if (player == null) return;
            lock (cache) cache[player.EntityId] = stats;
        }

        public static void InvalidateCache(EntityPlayer player)
        {
            if (player == null) return;
            lock (cache) cache.Remove(player.EntityId);
        }
    }
}
