using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>Shared helpers of the boss ability behaviors: players around, knockback, freeze, walk speed, a looping sound.</summary>
    public static class BossBehaviorUtils
    {
        /// <summary>Online players whose entity is within the horizontal and vertical range of center (a box, not a sphere).</summary>
        public static IServerPlayer[] GetOnlinePlayersAround(ICoreServerAPI sapi, Vec3d center, float horizontalRange, float verticalRange)
        {
            if (sapi?.World == null || center == null) return Array.Empty<IServerPlayer>();
            return sapi.World.AllOnlinePlayers.OfType<IServerPlayer>()
                .Where(p => p.Entity?.Pos != null
                    && Math.Abs(p.Entity.Pos.X - center.X) <= horizontalRange
                    && Math.Abs(p.Entity.Pos.Z - center.Z) <= horizontalRange
                    && Math.Abs(p.Entity.Pos.Y - center.Y) <= verticalRange)
                .ToArray();
        }

        /// <summary>Calls action for each online, living player in the same dimension within range (sphere) of center.</summary>
        public static void ForEachAlivePlayerInRange(ICoreServerAPI sapi, Vec3d center, int dimension, float range, Action<IServerPlayer, EntityPlayer> action)
        {
            if (action == null) return;
            foreach (var sp in GetOnlinePlayersAround(sapi, center, range, range))
            {
                var pe = sp.Entity;
                if (pe == null || !pe.Alive || pe.Pos.Dimension != dimension) continue;
                if (pe.Pos.XYZ.SquareDistanceTo(center) > range * range) continue;
                action(sp, pe);
            }
        }

        /// <summary>Unit direction from -> to in the horizontal plane; (1,0,0) when they share a column.</summary>
        public static Vec3d GetFlatAimDirection(Vec3d from, Vec3d to)
        {
            if (from == null || to == null) return new Vec3d(1, 0, 0);
            double dx = to.X - from.X, dz = to.Z - from.Z;
            double len = Math.Sqrt(dx * dx + dz * dz);
            return len < 1e-6 ? new Vec3d(1, 0, 0) : new Vec3d(dx / len, 0, dz / len);
        }

        public static Vec3d GetFlatAimDirection(Vec3d from, Entity to) => GetFlatAimDirection(from, to?.Pos?.XYZ);

        /// <summary>Stops the entity where it stands (no motion).</summary>
        public static void StopAiAndFreeze(Entity entity)
        {
            if (entity == null) return;
            entity.ServerPos.Motion.Set(0, 0, 0);
            entity.Pos.Motion.Set(0, 0, 0);
        }

        /// <summary>Adds the knockback to the player's motion, the horizontal part capped at maxHorizontalSpeed.</summary>
        public static void ApplyPlayerKnockback(Entity target, Vec3d knockback, double maxHorizontalSpeed = 1.0, double verticalScale = 1.0)
        {
            if (target == null || knockback == null) return;
            var m = target.SidedPos.Motion;
            double x = m.X + knockback.X, z = m.Z + knockback.Z;
            double h = Math.Sqrt(x * x + z * z);
            if (h > maxHorizontalSpeed && h > 0) { x *= maxHorizontalSpeed / h; z *= maxHorizontalSpeed / h; }
            m.Set(x, m.Y + knockback.Y * verticalScale, z);
        }

        public static void ClearPlayerKnockback(Entity target)
        {
            target?.SidedPos.Motion.Set(0, 0, 0);
        }

        /// <summary>Pushes an entity along push scaled by strength; horizontalOnly drops the vertical part.</summary>
        public static void ApplyEntityKnockback(Entity entity, Vec3d push, float strength, bool horizontalOnly, double maxSpeed)
        {
            if (entity == null || push == null) return;
            var m = entity.SidedPos.Motion;
            double x = m.X + push.X * strength, y = m.Y + (horizontalOnly ? 0 : push.Y * strength), z = m.Z + push.Z * strength;
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len > maxSpeed && len > 0) { x *= maxSpeed / len; y *= maxSpeed / len; z *= maxSpeed / len; }
            m.Set(x, y, z);
        }

        /// <summary>Applies the blended walkspeed stat to the player, never below minSpeed.</summary>
        public static void UpdatePlayerWalkSpeed(Entity entity, float minSpeed = 0f)
        {
            if (entity is EntityPlayer eplr) eplr.walkSpeed = Math.Max(minSpeed, eplr.Stats.GetBlended("walkspeed"));
        }

        /// <summary>Replays a sound at an entity at a fixed interval until stopped.</summary>
        public class LoopSound
        {
            private ICoreServerAPI sapi;
            private long listenerId;

            public bool Playing => listenerId != 0;

            public void Start(ICoreServerAPI sapi, Entity entity, string sound, float range, int intervalMs, float volume = 1f)
            {
                Stop();
                if (sapi == null || entity == null || string.IsNullOrWhiteSpace(sound)) return;
                this.sapi = sapi;
                var loc = new AssetLocation(sound);
                void Play() => sapi.World.PlaySoundAt(loc, entity.Pos.X, entity.Pos.Y, entity.Pos.Z, null, false, range, volume);
                Play();
                listenerId = sapi.Event.RegisterGameTickListener(_ => { if (entity.Alive) Play(); else Stop(); }, Math.Max(50, intervalMs));
            }

            public void Stop()
            {
                if (listenerId != 0) sapi?.Event?.UnregisterGameTickListener(listenerId);
                listenerId = 0;
            }
        }
    }
}
