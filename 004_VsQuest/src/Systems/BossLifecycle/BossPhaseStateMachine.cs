using System;
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace VsQuest.Systems.BossLifecycle
{

    /// <summary>
    /// State machine controlling boss phase transitions during a fight.
    /// Tracks current phase, evaluates HP/time thresholds, and fires phase-change events.
    /// </summary>
    public class BossPhaseStateMachine : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly BossPhaseConfig config;
        private readonly string bossKey;
        private int currentPhaseIndex = 0;
        private double phaseStartMs = 0;
        private long tickListenerId = 0;
        private bool disposed = false;
        private BossEntityFinder bossFinder;

        /// <summary>Phase change event. (bossKey, previousPhaseIndex, newPhaseIndex, previousPhase, newPhase)</summary>
        public event Action<string, int, int, BossPhaseDefinition, BossPhaseDefinition> OnPhaseChanged;

        /// <summary>Current active phase index.</summary>
        public int CurrentPhaseIndex => currentPhaseIndex;

        /// <summary>Current active phase definition.</summary>
        public BossPhaseDefinition CurrentPhase => config?.GetPhase(currentPhaseIndex);

        /// <summary>Whether this state machine has more than one phase configured.</summary>
        public bool HasPhases => config != null && config.PhaseCount > 1;

        /// <summary>Whether the boss has reached its final phase.</summary>
        public bool IsFinalPhase => config != null && currentPhaseIndex >= config.PhaseCount - 1;

        public BossPhaseStateMachine(ICoreServerAPI sapi, BossPhaseConfig config, string bossKey)
        {
            this.sapi = sapi;
            this.config = config;
            this.bossKey = bossKey;
        }

        /// <summary>
        /// Start tracking phases for a fight. Call when the boss spawns/fight begins.
        /// </summary>
        public void Start()
        {
            // A single-phase config has nothing to advance to, so no tick listener is registered.
            if (sapi == null || !HasPhases) return;

            currentPhaseIndex = 0;
            phaseStartMs = sapi.World.ElapsedMilliseconds;

            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 500);
        }

        /// <summary>
        /// Evaluate whether a phase transition should occur based on current HP.
        /// </summary>
        /// <param name="hpPercent">Current HP as percentage (0-100).</param>
        /// <param name="elapsedSeconds">Seconds elapsed in current fight.</param>
        /// <returns>Target phase index, or -1 if no transition needed.</returns>
        public int EvaluateTransition(float hpPercent, double elapsedSeconds)
        {
            // autoAdvanceOnHp gates the time limit as well as the HP threshold.
            if (config == null || !config.autoAdvanceOnHp) return -1;
            if (currentPhaseIndex >= config.PhaseCount - 1) return -1; // Already at final phase

            var currentDef = config.GetPhase(currentPhaseIndex);
            if (currentDef == null) return -1;

            // Check HP threshold
            if (hpPercent <= currentDef.hpThresholdEnd && currentDef.hpThresholdEnd > 0)
            {
                return currentPhaseIndex + 1;
            }

            // Check time limit
            if (currentDef.timeLimitSeconds > 0 && elapsedSeconds >= currentDef.timeLimitSeconds)
            {
                return currentPhaseIndex + 1;
            }

            return -1;
        }

        /// <summary>
        /// Transition to the given phase. Applies modifiers, plays effects, and fires event.
        /// </summary>
        /// <param name="targetPhase">Phase index to advance to.</param>
        /// <param name="entity">Boss entity the phase modifiers are applied to.</param>
        public void AdvanceTo(int targetPhase, Entity entity)
        {
            // Any valid index is accepted, so an explicit call can skip phases or move backward.
            // Only the tick path is limited to +1.
            if (config == null || targetPhase < 0 || targetPhase >= config.PhaseCount) return;
            if (targetPhase == currentPhaseIndex) return;

            var previousPhase = config.GetPhase(currentPhaseIndex);
            int previousIndex = currentPhaseIndex;
            currentPhaseIndex = targetPhase;
            // Restarting the phase clock here makes the new phase's time limit count from the
            // transition.
            phaseStartMs = sapi?.World?.ElapsedMilliseconds ?? 0;

            var newPhase = config.GetPhase(currentPhaseIndex);

            // Modifiers and effects run before the event, so OnPhaseChanged handlers see the new
            // max health.
            ApplyPhaseModifiers(entity, newPhase);
            PlayTransitionEffects(entity, newPhase);

            OnPhaseChanged?.Invoke(bossKey, previousIndex, currentPhaseIndex, previousPhase, newPhase);
        }

        /// <summary>
        /// Force advance to next phase regardless of HP.
        /// </summary>
        public void Advance(Entity entity)
        {
            // Also true when no phases are configured, because PhaseCount - 1 is then -1.
            if (IsFinalPhase) return;
            AdvanceTo(currentPhaseIndex + 1, entity);
        }

        /// <summary>
        /// Get time elapsed in current phase.
        /// </summary>
        public double GetPhaseElapsedSeconds()
        {
            if (sapi == null) return 0;
            return (sapi.World.ElapsedMilliseconds - phaseStartMs) / 1000.0;
        }

        /// <summary>
        /// Get current phase stat modifiers.
        /// </summary>
        public (float healthMult, float damageMult, float speedMult) GetCurrentModifiers()
        {
            var phase = CurrentPhase;
            if (phase == null) return (1.0f, 1.0f, 1.0f);
            return (phase.healthMult, phase.damageMult, phase.speedMult);
        }

        /// <summary>
        /// Get abilities unlocked in the current phase.
        /// </summary>
        public List<string> GetUnlockedAbilities()
        {
            // May return null when there is no current phase or the phase defines no list.
            return CurrentPhase?.unlockedAbilities;
        }

        /// <summary>
        /// Get abilities locked in the current phase.
        /// </summary>
        public List<string> GetLockedAbilities()
        {
            return CurrentPhase?.lockedAbilities;
        }

        /// <summary>
        /// Reset to phase 0. Call when the fight is reset/re-spawned.
        /// </summary>
        public void Reset()
        {
            currentPhaseIndex = 0;
            phaseStartMs = sapi?.World?.ElapsedMilliseconds ?? 0;
        }

        public void Dispose()
        {
            // Repeated Dispose calls are no-ops, and clearing the event stops later AdvanceTo
            // calls from reaching old subscribers.
            if (disposed) return;
            disposed = true;

            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            OnPhaseChanged = null;
        }

        // --- Private methods ---

        private void OnTick(float deltaTime)
        {
            // The tick keeps running after the final phase. EvaluateTransition returns -1 there,
            // so it has no effect.
            if (disposed || sapi == null) return;
            if (config == null || !config.autoAdvanceOnHp) return;

            // Find the boss entity among loaded entities
            var bossEntity = sapi.World?.LoadedEntities?.Values != null ? FindBossEntity() : null;
            if (bossEntity == null || !bossEntity.Alive) return;

            // MaxHealth 0 reads as 100%, so a boss without usable health never crosses an HP
            // threshold.
            float hpPercent = GetHpPercent(bossEntity);
            double elapsedSeconds = GetPhaseElapsedSeconds();

            int targetPhase = EvaluateTransition(hpPercent, elapsedSeconds);
            if (targetPhase >= 0)
            {
                AdvanceTo(targetPhase, bossEntity);
            }
        }

        private Entity FindBossEntity()
        {
            if (bossFinder == null) bossFinder = new BossEntityFinder(sapi, bossKey);
            return bossFinder.Find();
        }

        private static float GetHpPercent(Entity entity)
        {
            var healthBehavior = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            if (healthBehavior == null || healthBehavior.MaxHealth <= 0) return 100f;
            return (healthBehavior.Health / healthBehavior.MaxHealth) * 100f;
        }

        private void ApplyPhaseModifiers(Entity entity, BossPhaseDefinition phase)
        {
            if (entity == null || phase == null) return;

            var healthBehavior = entity.GetBehavior<Vintagestory.GameContent.EntityBehaviorHealth>();
            // healthMult scales the current max, so it compounds across phases: 1000 becomes 1500
            // at 1.5, then 1800 at 1.2 in the next phase.
            if (healthBehavior != null && phase.healthMult != 1.0f)
            {
                float maxHp = healthBehavior.MaxHealth * phase.healthMult;
                healthBehavior.MaxHealth = maxHp;
                // Health is only clamped down, never raised. A boss at 500/1000 (50%) becomes
                // 500/1500 (33%) after a 1.5 multiplier.
                healthBehavior.Health = Math.Min(healthBehavior.Health, maxHp);
            }

        }

        private void PlayTransitionEffects(Entity entity, BossPhaseDefinition phase)
        {
            if (sapi == null || entity == null || phase == null) return;

            // Sound
            if (!string.IsNullOrWhiteSpace(phase.transitionSound))
            {
                try
                {
                    var pos = entity.Pos?.XYZ;
                    if (pos != null)
                    {
                        // Plays one block above the entity position, with random pitch, 32-block
                        // range and full volume.
                        sapi.World.PlaySoundAt(new Vintagestory.API.Common.AssetLocation(phase.transitionSound),
                            pos.X, pos.Y + 1, pos.Z, null, true, 32f, 1.0f);
                    }
                }
                catch (Exception ex)
                {
                    // A bad sound path is logged and swallowed so that AdvanceTo still raises
                    // OnPhaseChanged.
                    QuestLog.Warning("bosses/boss-combat", "[BossPhaseStateMachine] Failed to play transition sound for bossKey={0}: {1}", bossKey, ex);
                }
            }
        }
    }
}
