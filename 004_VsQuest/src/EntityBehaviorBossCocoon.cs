/*
 * Gives a boss a one-time defensive cocoon phase that starts when its health fraction falls to a
 * threshold, then ends on a timer or at death. Every server tick OnGameTick checks the trigger
 * and, while cocooned, pins horizontal motion and emits aura particles. OnEntityReceiveDamage
 * reads the shared cocooned flag to scale incoming damage. EnterCocoon and ExitCocoon are the only
 * places that flip that flag, and they pair the walk-speed stat modifier with its removal under
 * one stat code.
 */
using System;
using ArcanumLib.Common;
using ArcanumLib.Particles;
using VsQuest;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorBossCocoon : EntityBehaviorBossBase
    {
        /// <summary>
        /// Health fraction at or below which the cocoon starts, for example 0.5 for half health.
        /// </summary>
        private float threshold;
        /// <summary>
        /// Timing settings are read from the config in seconds and kept in milliseconds, so they
        /// compare directly with the world clock.
        /// </summary>
        private float durationMs;
        private float cooldownMs;
        private float damageReduction;
        private float walkSpeedMult;
        private float fireDamageMult;
        private string enterSound;
        private string exitSound;
        private float soundRange;

        /// <summary>
        /// Set once on entry and never cleared in this class, so one behavior instance cocoons at
        /// most once.
        /// </summary>
        private bool triggered;
        private bool cocooned;
        private long cocoonEndMs;
        private long cooldownEndMs;
        private long lastParticleMs;
        private const string StatCode = "brinevan:bosscocoon";

        public EntityBehaviorBossCocoon(Entity entity) : base(entity) { }

        public override string PropertyName() => "bosscocoon";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            threshold = attributes?["threshold"].AsFloat(0.5f) ?? 0.5f;
            durationMs = (attributes?["duration"].AsFloat(6f) ?? 6f) * 1000f;
            cooldownMs = (attributes?["cooldown"].AsFloat(30f) ?? 30f) * 1000f;
            damageReduction = attributes?["damageReduction"].AsFloat(0.8f) ?? 0.8f;
            walkSpeedMult = attributes?["walkSpeedMult"].AsFloat(0.2f) ?? 0.2f;
            fireDamageMult = attributes?["fireDamageMult"].AsFloat(2f) ?? 2f;
            enterSound = attributes?["enterSound"].AsString("game:sounds/creature/locust/idle") ?? "game:sounds/creature/locust/idle";
            exitSound = attributes?["exitSound"].AsString("game:sounds/creature/locust/hurt") ?? "game:sounds/creature/locust/hurt";
            soundRange = attributes?["soundRange"].AsFloat(20f) ?? 20f;
        }

        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            // Only the server runs the phase logic, and a dead boss never enters or updates it.
            if (entity.Api is not ICoreServerAPI sapi || !entity.Alive) return;
            long now = sapi.World.ElapsedMilliseconds;

            if (!cocooned && !triggered && now >= cooldownEndMs)
            {
                // If no health fraction can be read, full health is assumed, so the cocoon does
                // not start.
                float frac = TryGetHealthFraction(out float f) ? f : 1f;
                if (frac <= threshold)
                {
                    triggered = true;
                    EnterCocoon(sapi, now);
                }
            }
            if (cocooned)
            {
                if (now >= cocoonEndMs) ExitCocoon(sapi, now);
                else
                {
                    // Particles are throttled to one burst every 300 ms. EnterCocoon resets the
                    // timestamp to zero, so the first cocooned tick emits at once.
                    if (now - lastParticleMs >= 300L)
                    {
                        lastParticleMs = now;
                        ParticleUtils.SpawnEntityAura(sapi, entity, QuestParticleUtils.GetThemedColor(entity), 5, 0.4f, 0.4f);
                    }
                    // Horizontal motion is zeroed and vertical motion kept, so the boss stays in
                    // place but can still fall.
                    entity.Pos.Motion.Set(0, entity.Pos.Motion.Y, 0);
                    entity.Pos.Motion.X = GameMath.Clamp(entity.Pos.Motion.X, -0.02f, 0.02f);
                    entity.Pos.Motion.Z = GameMath.Clamp(entity.Pos.Motion.Z, -0.02f, 0.02f);
                }
            }
        }

        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            // Scaling applies only while cocooned and only to positive damage.
            if (!cocooned || damage <= 0) return;
            // Fire is amplified and everything else is reduced: with the defaults, 10 fire damage
            // becomes 20, and 10 other damage becomes 10 × (1 − 0.8) = 2.
            if (damageSource?.Type == EnumDamageType.Fire) damage = damage * fireDamageMult;
            else damage = damage * (1f - damageReduction);
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            // Ending the cocoon on death removes the walk-speed modifier and plays the exit sound.
            if (entity?.Api?.IsServer() == true && cocooned)
                ExitCocoon(entity.Api as ICoreServerAPI, (entity.Api as ICoreServerAPI).World.ElapsedMilliseconds);
        }

        private void EnterCocoon(ICoreServerAPI sapi, long now)
        {
            cocooned = true;
            cocoonEndMs = now + (long)durationMs;
            lastParticleMs = 0;
            // Adds walkSpeedMult − 1 as a walk-speed modifier, for example 0.2 − 1 = −0.8, which
            // ExitCocoon removes under the same StatCode.
            entity.Stats?.Set("walkspeed", StatCode, walkSpeedMult - 1f, true);
            BossEffectPlayer.PlaySound(sapi, entity, enterSound, soundRange, 0.35f);
            QuestParticleUtils.SpawnThemedShockwave(sapi, entity, entity.Pos.XYZ, 3f, 8, 0.30f);
        }

        private void ExitCocoon(ICoreServerAPI sapi, long now)
        {
            cocooned = false;
            // The cooldown begins when the cocoon ends, not when it starts.
            cooldownEndMs = now + (long)cooldownMs;
            entity.Stats?.Remove("walkspeed", StatCode);
            BossEffectPlayer.PlaySound(sapi, entity, exitSound, soundRange, 0.35f);
        }
    }
}
