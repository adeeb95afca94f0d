using System;
using System.Collections.Generic;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Manages ground‑fire zones (embers) that apply damage over time to nearby players.
    /// </summary>
    public class BossEmberTracker
    {
        /// <summary>
        /// One fire zone, with an absolute expiry on the same millisecond clock that Update
        /// receives as now.
        /// </summary>
        private class Ember
        {
            public Vec3d Pos;
            public long EndMs;
        }

        private readonly List<Ember> embers = new List<Ember>();
        private readonly ICoreServerAPI sapi;
        private readonly Entity source;
        /// <summary>
        /// Zero means no damage tick has happened yet.
        /// </summary>
        private long lastDamageTickMs;

        /// <summary>
        /// Initializes a new instance of the <see cref="BossEmberTracker"/> class.
        /// </summary>
        /// <param name="sapi">The server API instance.</param>
        /// <param name="source">The boss entity that owns this tracker.</param>
        public BossEmberTracker(ICoreServerAPI sapi, Entity source)
        {
            this.sapi = sapi;
            this.source = source;
        }

        /// <summary>
        /// Removes all active embers.
        /// </summary>
        public void Clear() => embers.Clear();

        /// <summary>
        /// Spawns a single ember at the given position.
        /// </summary>
        /// <param name="pos">World position for the ember.</param>
        /// <param name="radius">Radius of the damage zone.</param>
        /// <param name="color">ParticleColor</param>
        /// <param name="bright">ParticleBright</param>
        /// <param name="durationMs">How long the ember lasts in milliseconds.</param>
        public void Spawn(Vec3d pos, float radius, int color, int bright, long durationMs)
        {
            if (sapi == null || source == null) return;
            // Expiry is measured on World.ElapsedMilliseconds, so Update must be given now from
            // that clock.
            var now = sapi.World.ElapsedMilliseconds;
            embers.Add(new Ember { Pos = pos, EndMs = now + durationMs });
            // Spawn particle effects
            QuestParticleUtils.SpawnThemedExplosion(sapi, source, pos, radius, 2);
            ParticleUtils.SpawnFalling(sapi, pos, radius * 0.5f, 1.5f, color, 8, 0.25f);
        }

        /// <summary>
        /// Spawns a line of embers along a direction.
        /// </summary>
        /// <param name="origin">Starting position.</param>
        /// <param name="dir">Direction vector.</param>
        /// <param name="range">Total length of the line.</param>
        /// <param name="step">Distance between consecutive embers.</param>
        /// <param name="radius">Radius of each ember's damage zone.</param>
        /// <param name="color">ParticleColor</param>
        /// <param name="bright">ParticleBright</param>
        /// <param name="durationMs">Lifetime of each ember.</param>
        public void SpawnAlong(Vec3d origin, Vec3d dir, float range, float step, float radius, int color, int bright, long durationMs)
        {
            if (sapi == null || source == null) return;
            var now = sapi.World.ElapsedMilliseconds;
            // The first ember is one step from the origin, not at it. For example, range 6 and
            // step 2 give embers at 2, 4 and 6. Step must be above zero for the loop to advance.
            for (float d = step; d <= range; d += step)
            {
                // dir.Y is ignored. The line stays flat at origin height plus 0.2.
                var pos = new Vec3d(origin.X + dir.X * d, origin.Y + 0.2, origin.Z + dir.Z * d);
                embers.Add(new Ember { Pos = pos, EndMs = now + durationMs });
                QuestParticleUtils.SpawnThemedExplosion(sapi, source, pos, radius, 2);
                ParticleUtils.SpawnFalling(sapi, pos, radius * 0.5f, 1.5f, color, 8, 0.25f);
            }
        }

        /// <summary>
        /// Updates all active embers: applies DPS to nearby players and removes expired ones.
        /// </summary>
        /// <param name="now">Current world time in milliseconds.</param>
        /// <param name="dt">Delta time since last tick (seconds).</param>
        /// <param name="dps">Damage per second to apply in the zone.</param>
        /// <param name="radius">Damage zone radius.</param>
        /// <param name="damageType">Vintage Story DamageType (Fire, Poison, etc.).</param>
        /// <param name="hitSound">Optional sound played when a player gets hit.</param>
        public void Update(long now, float dt, float dps, float radius, EnumDamageType damageType, string? hitSound)
        {
            if (sapi == null || source == null) return;

            // Limit damage application to ~2Hz to prevent excessive damage overlap
            bool doDamage = true;
            // Damage is throttled to at most one tick per 500 ms, while particles still run on
            // every call.
            if (lastDamageTickMs != 0 && (now - lastDamageTickMs) < 500) doDamage = false;
            var applyDt = dt;
            if (doDamage)
            {
                // Damage scales by real time since the last damage tick, so the total per second
                // holds despite the throttle. For example, ticks at 1000 and 1600 ms with dps 10
                // deal 6. The first tick uses dt.
                applyDt = lastDamageTickMs == 0 ? dt : ((now - lastDamageTickMs) / 1000f);
                lastDamageTickMs = now;
            }
            // Allocated only on damage ticks and shared by every ember in this call. A player
            // standing in overlapping embers is hit once per tick.
            var damaged = doDamage ? new HashSet<string>() : null;

            // Walking backwards lets RemoveAt drop expired embers without skipping the next one.
            for (var i = embers.Count - 1; i >= 0; i--)
            {
                var ember = embers[i];
                // An ember is still active when now equals EndMs.
                if (now > ember.EndMs)
                {
                    embers.RemoveAt(i);
                    continue;
                }

                // Spawn a lingering particle on this ember (lower frequency)
                if (sapi.World.Rand.NextDouble() < 0.7)
                {
                    sapi.World.SpawnParticles(new ParticleEffectBuilder()
                        .Count(1, 3)
                        .Color(ParticleUtils.Colors.Fire)
                        .Position(ember.Pos.AddCopy(-0.15, 0.1, -0.15), ember.Pos.AddCopy(0.15, 0.5, 0.15))
                        .Velocity(new Vec3f(-0.08f, 0.2f, -0.08f), new Vec3f(0.08f, 0.7f, 0.08f))
                        .Life(0.9f).Gravity(0f).Size(0.35f, 0.2f).Quad()
                        .Build());
                }

                // Past this point the code runs only on damage ticks; damaged is non-null there.
                if (!doDamage) continue;
                var dmgPerTick = dps * applyDt;

                var players = BossBehaviorUtils.GetOnlinePlayersAround(sapi, ember.Pos, radius, radius);
                IServerPlayer firstRef = default;
                foreach (var player in players)
                {
                    if (player == null) { continue; }
                    firstRef = player;
                    var entity = firstRef.Entity;
                    if (entity == null || !entity.Alive) continue;
                    // Players in another dimension than the boss are never hit.
                    if (entity.Pos.Dimension != source.Pos.Dimension) continue;

                    // Distance is rechecked as squared distance against the radius before damage
                    // is applied.
                    if (entity.Pos.SquareDistanceTo(ember.Pos) <= radius * radius)
                    {
                        if (damaged.Contains(firstRef.PlayerUID)) continue;
                        damaged.Add(firstRef.PlayerUID);

                        // The boss is the damage source, so damage is attributed to it.
                        var dmg = ArcanumLib.Common.DamageHelper.Create(source, damageType, true);
                        entity.ReceiveDamage(dmg, dmgPerTick);

                        if (!string.IsNullOrWhiteSpace(hitSound))
                        {
                            // The hit sound plays once per damaged player per tick, at 32 blocks
                            // and volume 0.15.
                            BossEffectPlayer.PlaySoundAt(sapi, entity.Pos.XYZ, hitSound, 32f, 0.15f);
                        }
                    }
                }
            }
        }
    }
}
