using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest.Harmony.Players
{
    /// <summary>
    /// Timed stat debuffs on players: each is a stat modifier with the game time (ms) it ends,
    /// kept in the watched tree "brinevan:scheduledeffects" so it is cleared even after a relog.
    /// </summary>
    public static class PlayerEffectScheduler
    {
        private const string TreeKey = "brinevan:scheduledeffects";

        /// <summary>Sets the stat modifier and records when it ends.</summary>
        public static void Schedule(Entity entity, string statCategory, string key, float value, long durationMs)
        {
            if (entity?.Stats == null || entity.World == null) return;
            entity.Stats.Set(statCategory, key, value, true);
            var tree = entity.WatchedAttributes.GetTreeAttribute(TreeKey) ?? new TreeAttribute();
            tree.SetLong(statCategory + "|" + key, entity.World.ElapsedMilliseconds + durationMs);
            entity.WatchedAttributes[TreeKey] = tree;
            entity.WatchedAttributes.MarkPathDirty(TreeKey);
        }

        /// <summary>Removes the scheduled debuffs whose time has passed; true when any was removed.</summary>
        public static bool TryClearExpiredDebuffs(Entity entity)
        {
            var tree = entity?.WatchedAttributes?.GetTreeAttribute(TreeKey);
            if (tree == null || entity.World == null) return false;
            long now = entity.World.ElapsedMilliseconds;
            bool any = false;
            foreach (var entry in tree.ToList())
            {
                if (tree.GetLong(entry.Key) > now) continue;
                int bar = entry.Key.IndexOf('|');
                if (bar > 0) entity.Stats?.Remove(entry.Key.Substring(0, bar), entry.Key.Substring(bar + 1));
                tree.RemoveAttribute(entry.Key);
                any = true;
            }
            if (any) entity.WatchedAttributes.MarkPathDirty(TreeKey);
            return any;
        }
    }
}
