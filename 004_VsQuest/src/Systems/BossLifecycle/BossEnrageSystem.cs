/*
 * Decides when a single boss, found by its key, becomes enraged, and applies that enrage once per
 * fight. Start records the fight start time and registers a 500 ms server tick. Each tick finds
 * the living boss, computes its HP percentage and the seconds since the fight began, and asks the
 * config whether to enrage. A yes leads to Trigger, which sets the shared enraged flag, marks a
 * watched attribute, plays a sound and raises OnEnraged. Reset clears the flag and timer but
 * leaves the tick registered, while Dispose unregisters it and drops event subscribers.
 */
using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Systems.BossLifecycle
{

    public class BossEnrageSystem : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly BossEnrageConfig config;
        private readonly string bossKey;
        /// <summary>
        /// Zero means no fight is running, and GetElapsedSeconds then reports 0.
        /// </summary>
        private double fightStartMs = 0;
        private long tickListenerId = 0;
        private bool enraged = false;
        private bool disposed = false;
        private BossEntityFinder bossFinder;

        public event Action<string, Entity> OnEnraged;

        public bool IsEnraged => enraged;

        public BossEnrageSystem(ICoreServerAPI sapi, BossEnrageConfig config, string bossKey)
        {
            this.sapi = sapi;
            this.config = config;
            this.bossKey = bossKey;
        }

        public void Start()
        {
            // Without an enrage config no tick is registered, so enrage can then only come from
            // direct calls to Trigger.
            if (sapi == null || config == null || !config.HasEnrage) return;

            fightStartMs = sapi.World.ElapsedMilliseconds;
            enraged = false;

            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 500);
        }

        public bool EvaluateEnrage(float hpPercent, double elapsedSeconds)
        {
            // Once enraged this always answers false, so later ticks cannot trigger a second time.
            if (enraged) return false;
            return config?.ShouldEnrage(hpPercent, elapsedSeconds) ?? false;
        }

        public double GetElapsedSeconds()
        {
            if (sapi == null || fightStartMs <= 0) return 0;
            // For example, a start at 10000 ms and a current time of 25000 ms give 15 seconds.
            return (sapi.World.ElapsedMilliseconds - fightStartMs) / 1000.0;
        }

        public (float damageMult, float speedMult, float attackSpeedMult) GetModifiers()
        {
            if (config == null) return (1.0f, 1.0f, 1.0f);
            return (config.enrageDamageMult, config.enrageSpeedMult, config.enrageAttackSpeedMult);
        }

        public void Trigger(Entity entity)
        {
            // This guard makes a second call a no-op until Reset clears the flag.
            if (enraged || config == null) return;

            enraged = true;

            ApplyEnrageModifiers(entity);
            // The boss carries its enrage, which the fight's challenges (enragebeat) read.
            entity?.WatchedAttributes?.SetBool("brinevan:enrage:active", true);
            // Marking the path dirty queues the changed attribute for syncing to clients.
            entity?.WatchedAttributes?.MarkPathDirty("brinevan:enrage:active");
            PlayEnrageEffects(entity);

            // Subscribers get the boss key and the entity passed in, which may be null.
            OnEnraged?.Invoke(bossKey, entity);
        }

        public void Reset()
        {
            enraged = false;
            fightStartMs = 0;
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            OnEnraged = null;
        }

        private void OnTick(float deltaTime)
        {
            // Ticks stop doing work after Dispose or once the boss has enraged.
            if (disposed || enraged || sapi == null) return;
            if (config == null) return;

            Entity bossEntity = FindBossEntity();
            if (bossEntity == null || !bossEntity.Alive) return;

            float hpPercent = GetHpPercent(bossEntity);
            double elapsedSeconds = GetElapsedSeconds();

            if (EvaluateEnrage(hpPercent, elapsedSeconds))
            {
                Trigger(bossEntity);
            }
        }

        private Entity FindBossEntity()
        {
            // The finder is created on first use and reused on every later tick.
            if (bossFinder == null) bossFinder = new BossEntityFinder(sapi, bossKey);
            return bossFinder.Find();
        }

        private static float GetHpPercent(Entity entity)
        {
            var healthBehavior = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            // A missing health behavior counts as full health, so only a time rule can enrage. For
            // example, 30 of 120 HP gives 25.
            if (healthBehavior == null || healthBehavior.MaxHealth <= 0) return 100f;
            return (healthBehavior.Health / healthBehavior.MaxHealth) * 100f;
        }

        private void ApplyEnrageModifiers(Entity entity)
        {
            if (entity == null || config == null) return;

            var healthBehavior = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            if (healthBehavior != null && config.enrageDamageMult != 1.0f)
            {
                healthBehavior.MaxHealth = healthBehavior.MaxHealth;
            }
        }

        private void PlayEnrageEffects(Entity entity)
        {
            if (sapi == null || entity == null || config == null) return;

            if (!string.IsNullOrWhiteSpace(config.enrageSound))
            {
                try
                {
                    var pos = entity.Pos?.XYZ;
                    if (pos != null)
                    {
                        // The sound plays one block above the boss's position and is audible up to
                        // 32 blocks away.
                        sapi.World.PlaySoundAt(new Vintagestory.API.Common.AssetLocation(config.enrageSound),
                            pos.X, pos.Y + 1, pos.Z, null, true, 32f, 1.0f);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so Trigger still raises OnEnraged.
                    QuestLog.Warning("bosses/boss-combat", "[BossEnrageSystem] Failed to play enrage sound for bossKey={0}: {1}", bossKey, ex);
                }
            }
        }
    }
}
