using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Short grace window after a respawn. The expiry time is stored in the
    /// entity's watched attributes, which are marked dirty so the value
    /// replicates to the client.
    /// </summary>
    public static class RespawnProtection
    {
        public const string UntilMsKey = "brinevan:respawngrace:untilMs";
        public const int GraceDurationMs = 6000; // 6s

        public static void Mark(IServerPlayer player)
        {
            if (player == null) return;
            var entity = player.Entity;
            if (entity == null) return;
            var world = entity.World;
            var watched = entity.WatchedAttributes;
            if (watched == null || world == null) return;

            // Game time, not wall-clock time, so the grace window follows the world's own clock.
            long until = world.ElapsedMilliseconds + GraceDurationMs;
            watched.SetLong(UntilMsKey, until);
            // Without this the client never sees the new expiry.
            watched.MarkPathDirty(UntilMsKey);
        }

        public static bool IsProtected(Entity entity)
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return false;
            long until = watched.GetLongSafe(UntilMsKey, 0L);
            // Zero or less means the key was never set, so no grace applies.
            if (until <= 0L) return false;
            long now = entity.World?.ElapsedMilliseconds ?? 0L;
            // Ignore far-future values (clock skew, restored saves, or a stray
            // watched-attribute write); a legitimate marker is never more than
            // GraceDurationMs ahead.
            if (until - now > GraceDurationMs) return false;
            return now < until;
        }
    }
}
