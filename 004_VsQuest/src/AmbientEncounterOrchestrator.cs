/*
 * Runs one ambient boss encounter on the server. A 2-second game tick moves the boss rotation on
 * and expires the dead cooldown. The same tick drives an optional spawn animation, proximity or
 * soft-reset spawning, and optional relocation between anchor points. Spawn, despawn and defeat
 * callbacks from BossSpawnLifecycle and BossDefeatHandler create and release per-fight subsystems:
 * phases, enrage, adds, affixes, zone, environment, spectators, loot, scoring and checkpoints. A
 * separate 500 ms tick builds a HUD snapshot for each player inside sphere zones around the
 * anchors, merging fight stats kept here with challenge data from registered AmbientEncounterMode
 * instances. Start must run after construction: it restores the saved rotation and spawn state and
 * registers both ticks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ArcanumLib;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Services;
using ArcanumLib.Spatial;
using ArcanumLib.Particles;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Presentation / runtime coordinator for a single ambient encounter.
    /// Delegates boss lifecycle to BossSpawnLifecycle, rotation timing to BossRotationSystem,
    /// and entity tracking to IBossEntityTracker.
    /// Retains ownership of ambient-specific presentation, relocation, rotation postponement,
    /// admin force-spawn, save/restore, and quest-specific hooks.
    /// </summary>
    public class AmbientEncounterOrchestrator : IDisposable
    {
        /// <summary>
        /// Server API. Most entry points return early when it is null; the constructor still
        /// subscribes to lifecycle events without checking it.
        /// </summary>
        private readonly ICoreServerAPI sapi;
        private readonly Systems.BossLifecycle.BossSpawnLifecycle spawnLifecycle;
        private readonly Systems.BossLifecycle.IBossEntityTracker entityTracker;
        private readonly Systems.BossLifecycle.BossRotationSystem rotationSystem;
        private readonly Systems.EncounterEngine.AmbientAnchorStore anchorStore;
        private readonly Systems.EncounterEngine.EncounterDefinition definition;
        /// <summary>
        /// Resolved once in the constructor from modeConfig.spawnMode. Its IsSummonMode flag
        /// switches many paths. In summon mode every configured boss is marked active. Defeat and
        /// combat events go only to modes that own the boss entity. Rotation does not despawn
        /// outgoing bosses, and each tick soft-resets every alive tracked boss instead of
        /// proximity-spawning.
        /// </summary>
        private readonly Systems.EncounterEngine.SpawnStrategies.IBossSpawnStrategy spawnStrategy;
        private readonly Systems.EncounterEngine.EncounterModeConfig modeConfig;

        /// <summary>
        /// Id of the 2000 ms OnTick listener registered by Start. Zero means nothing is registered,
        /// which Dispose checks before unregistering.
        /// </summary>
        private long tickListenerId;
        /// <summary>
        /// Set once by Dispose. It makes Dispose idempotent, and OnTick and OnEntityDeath return
        /// immediately once it is true.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Created lazily by GetDefeatHandler. Two handlers subscribe to its OnBossDefeated:
        /// OnBossDefeated for quest and mode flow, and OnBossDefeatedForHud for the HUD.
        /// </summary>
        private Systems.BossLifecycle.BossDefeatHandler defeatHandler;

        // Boss-lifecycle EE bricks (attached on spawn, detached on defeat/dispose)
        private Systems.BossLifecycle.BossPhaseStateMachine phaseStateMachine;
        /// <summary>
        /// Exists only while a boss with an enrage section is alive; it is cleared by
        /// CleanupBossBricks on defeat, on the next spawn and on dispose.
        /// </summary>
        private Systems.BossLifecycle.BossEnrageSystem enrageSystem;
        /// <summary>
        /// Per-boss add manager. OnEntityDeath offers every death to it first, so add kills never
        /// reach the boss death path.
        /// </summary>
        private Systems.BossLifecycle.BossAddManager addManager;
        /// <summary>
        /// Holds the affix roller for the current boss. It is dropped without a Dispose call when
        /// boss bricks are cleaned up.
        /// </summary>
        private Systems.EncounterEngine.EncounterAffixSystem affixSystem;
        private readonly Dictionary<long, bool> trackedAddEntityIds = new Dictionary<long, bool>();

        /// <summary>
        /// Attach boss-specific EE bricks (phase machine, enrage, adds, affixes) to a freshly
        /// spawned boss.
        /// </summary>
        private void InitializeBossBricks(Entity bossEntity, string bossKey)
        {
            // Both an entity and a key are required. When either is missing no brick is created,
            // and the fields keep their previous values, which are null after CleanupBossBricks.
            if (bossEntity == null || string.IsNullOrWhiteSpace(bossKey)) return;

            // Phase state machine
            if (definition?.bossPhases != null && definition.bossPhases.IsValid() && definition.bossPhases.PhaseCount > 1)
            {
                // A state machine is built only for valid definitions with more than one phase,
                // since a single phase has nothing to move to. Its OnPhaseChanged goes to
                // OnBossPhaseChanged, which publishes the event and may reach a checkpoint.
                phaseStateMachine = new Systems.BossLifecycle.BossPhaseStateMachine(sapi, definition.bossPhases, bossKey);
                phaseStateMachine.OnPhaseChanged += OnBossPhaseChanged;
                phaseStateMachine.Start();
            }

            // Enrage system
            if (definition?.bossEnrage != null && definition.bossEnrage.HasEnrage)
            {
                // Enrage runs only when the definition declares one. OnBossEnraged republishes the
                // enrage as an encounter event that carries the entity code and id.
                enrageSystem = new Systems.BossLifecycle.BossEnrageSystem(sapi, definition.bossEnrage, bossKey);
                enrageSystem.OnEnraged += OnBossEnraged;
                enrageSystem.Start();
            }

            // Add manager (couples with phase machine if present)
            if (definition?.bossAdds != null && definition.bossAdds.IsValid())
            {
                addManager = new Systems.BossLifecycle.BossAddManager(sapi, definition.bossAdds, bossKey);
                addManager.OnAddsSpawned += OnBossAddsSpawned;
                addManager.OnAllAddsDied += OnBossAllAddsDied;
                // The phase machine is created above first so this check can couple the two. With
                // phases, a second subscription forwards each new phase index and this boss entity
                // to the add manager. Without phases, the add manager is started at phase 0 right
                // away.
                if (phaseStateMachine != null)
                    phaseStateMachine.OnPhaseChanged += (key, oldIdx, newIdx, oldDef, newDef) => addManager.OnPhaseChanged(newIdx, bossEntity);
                else
                    addManager.OnPhaseChanged(0, bossEntity); // single-phase: start at phase 0
            }

            // Affix rolling + application + visual effects
            if (definition?.affixPool != null && definition.affixPool.IsValid())
            {
                affixSystem = new Systems.EncounterEngine.EncounterAffixSystem(sapi);
                // The tier is read from the encounter's watched-attribute prefix, with
                // "brinevan:ambient" when no prefix is configured and 1 when the attribute is
                // absent.
                var tier = Systems.EncounterEngine.EncounterAttrWriter.GetSpawnTier(bossEntity, modeConfig?.watchedAttributePrefix ?? "brinevan:ambient", 1);
                // A tier of zero or below is forced to 1, so the affix roll always gets a positive
                // tier. For example, a stored tier of 0 rolls as tier 1.
                if (tier <= 0) tier = 1;
                var rolledAffixes = affixSystem.RollAffixes(definition.affixPool, tier);
                // Affixes are applied, their effects played and the rolled event published only
                // when at least one affix came out of the roll.
                if (rolledAffixes.Count > 0)
                {
                    affixSystem.ApplyAffixes(bossEntity, rolledAffixes);
                    affixSystem.PlayAffixEffects(bossEntity, rolledAffixes, bossKey);
                    // The event lists the ids of the rolled affixes so listeners can react to the
                    // exact set given to this boss.
                    QuestEvents.Publish("encounter.boss.affixes.rolled", new Systems.EncounterEngine.EncounterAffixEvent
                    {
                        EncounterId = EncounterId,
                        BossKey = bossKey,
                        AffixIds = rolledAffixes.ConvertAll(a => a.affixId)
                    });
                }
            }
        }

        // ---- Encounter EE bricks (attached on spawn, detached on cleanup) ----
        private Systems.EncounterEngine.EncounterZoneManager zoneManager;
        private Systems.EncounterEngine.EncounterEnvironmentController environmentController;
        private Systems.EncounterEngine.EncounterLootRoller lootRoller;
        private Systems.EncounterEngine.EncounterScoreCalculator scoreCalculator;
        private Systems.EncounterEngine.EncounterCheckpointSystem checkpointSystem;
        private Systems.EncounterEngine.EncounterSpectatorSystem spectatorSystem;
        private Systems.EncounterEngine.EncounterGroupScaler groupScaler;

        /// <summary>
        /// Creates the encounter-level systems around the anchor position. Each participant uid is
        /// registered with the zone manager and the spectator system before Start, so those systems
        /// know them from their first update.
        /// </summary>
        private void InitializeEncounterBricks(Vec3d anchorPos, int dim, List<string> participantUids)
        {
            // Zone manager
            if (definition?.zone != null && definition.zone.IsActive)
            {
                // The zone system exists only for an active zone section. Its enter and leave
                // events are routed to OnZonePlayerEntered and OnZonePlayerLeft.
                zoneManager = new Systems.EncounterEngine.EncounterZoneManager(
                    sapi, definition.zone, anchorPos, dim);
                zoneManager.OnPlayerEntered += OnZonePlayerEntered;
                zoneManager.OnPlayerLeft += OnZonePlayerLeft;
                foreach (var uid in participantUids)
                    zoneManager.RegisterParticipant(uid);
                zoneManager.Start();
            }

            // Environment controller
            if (definition?.environment != null && definition.environment.IsActive)
            {
                // The environment controller receives the participant list at construction instead
                // of through a registration call.
                environmentController = new Systems.EncounterEngine.EncounterEnvironmentController(
                    sapi, definition.environment, anchorPos, dim, participantUids);
                environmentController.Start();
            }

            // Spectator system
            if (definition?.spectator != null && definition.spectator.IsActive)
            {
                // Spectator start and stop events are republished as encounter events by
                // OnSpectatorStarted and OnSpectatorStopped.
                spectatorSystem = new Systems.EncounterEngine.EncounterSpectatorSystem(
                    sapi, definition.spectator, anchorPos, dim);
                spectatorSystem.OnPlayerStartedSpectating += OnSpectatorStarted;
                spectatorSystem.OnPlayerStoppedSpectating += OnSpectatorStopped;
                foreach (var uid in participantUids)
                    spectatorSystem.RegisterParticipant(uid);
                spectatorSystem.Start();
            }
        }

        /// <summary>
        /// Builds the per-fight reward systems. OnBossSpawned calls it after both cleanups, so each
        /// spawn gets fresh instances. The loot roller and checkpoints need a valid config section;
        /// the score calculator only needs a scoring section to exist.
        /// </summary>
        private void InitializeRewardBricks()
        {
            // Loot roller
            if (definition?.lootTable != null && definition.lootTable.IsValid())
            {
                lootRoller = new Systems.EncounterEngine.EncounterLootRoller(sapi);
            }

            // Score calculator
            if (definition?.scoring != null)
            {
                scoreCalculator = new Systems.EncounterEngine.EncounterScoreCalculator();
            }

            // Checkpoint system
            if (definition?.checkpoints != null && definition.checkpoints.IsValid())
            {
                // Checkpoints are keyed by the encounter id, and reaching one raises
                // OnCheckpointReached, which publishes it.
                checkpointSystem = new Systems.EncounterEngine.EncounterCheckpointSystem(
                    sapi, definition.checkpoints, EncounterId);
                checkpointSystem.OnCheckpointReached += OnCheckpointReached;
            }

            // Group scaler (always available, used on spawn)
            groupScaler = new Systems.EncounterEngine.EncounterGroupScaler();
        }

        /// <summary>Public access to reward bricks for external queries.</summary>
        public Systems.EncounterEngine.EncounterGroupScaler GroupScaler => groupScaler;
        /// <summary>
        /// These accessors return null when the matching definition section is missing or invalid,
        /// before the first spawn, and after the cleanup methods run, so callers must check for
        /// null.
        /// </summary>
        public Systems.EncounterEngine.EncounterLootRoller LootRoller => lootRoller;
        public Systems.EncounterEngine.EncounterScoreCalculator ScoreCalculator => scoreCalculator;
        public Systems.EncounterEngine.EncounterCheckpointSystem CheckpointSystem => checkpointSystem;
        public Systems.EncounterEngine.EncounterSpectatorSystem SpectatorSystem => spectatorSystem;
        public Systems.EncounterEngine.EncounterZoneManager ZoneManager => zoneManager;
        public Systems.BossLifecycle.BossPhaseStateMachine PhaseStateMachine => phaseStateMachine;
        public Systems.BossLifecycle.BossEnrageSystem EnrageSystem => enrageSystem;
        public Systems.BossLifecycle.BossAddManager AddManager => addManager;

        /// <summary>
        /// Release boss-specific EE bricks (phase machine, enrage, adds, affixes) without
        /// destroying the orchestrator. Called on defeat and dispose.
        /// </summary>
        private void CleanupBossBricks()
        {
            // Each boss brick is disposed before its field is cleared so its own timers and hooks
            // stop. The affix system is only dropped. Repeated calls do nothing more, because the
            // null-conditional calls skip bricks that are already cleared.
            phaseStateMachine?.Dispose();
            phaseStateMachine = null;
            enrageSystem?.Dispose();
            enrageSystem = null;
            addManager?.Dispose();
            addManager = null;
            affixSystem = null;
        }

        /// <summary>
        /// Release encounter-level EE bricks (zone, environment, spectator). Called on dispose.
        /// </summary>
        private void CleanupEncounterBricks()
        {
            // Only CleanupBossBricks runs on defeat, so the loot roller and score calculator stay
            // in place for the deferred reward step. They are cleared here, on dispose or at the
            // next spawn.
            zoneManager?.Dispose();
            zoneManager = null;
            environmentController?.Dispose();
            environmentController = null;
            spectatorSystem?.Dispose();
            spectatorSystem = null;
            checkpointSystem = null;
            // lootRoller and scoreCalculator are not disposed
            lootRoller = null;
            // The checkpoint system, loot roller and score calculator are dropped without a
            // Dispose call; only zone, environment and spectator are disposed.
            scoreCalculator = null;
        }

        /// <summary>
        /// Called when scoring is needed — gathers encounter data and computes final score.
        /// </summary>
        public int ComputeScore(double elapsedSeconds, int completedChallenges, bool isSolo, bool isDeathless, int tier)
        {
            // Returns 0 when the definition has no scoring section or when no spawn has created
            // the calculator yet.
            if (scoreCalculator == null || definition?.scoring == null) return 0;
            return scoreCalculator.CalculateScore(definition.scoring, elapsedSeconds,
                completedChallenges, isSolo, isDeathless, tier);
        }

        /// <summary>
        /// Called when loot should be rolled on boss defeat.
        /// </summary>
        private void ProcessBossDeathBricks(Entity bossEntity, string bossKey, List<string> participantUids)
        {
            // Notify add manager of boss death
            addManager?.OnBossDeath();

            // Roll loot
            if (lootRoller != null && definition?.lootTable != null && bossEntity?.Pos?.XYZ != null)
            {
                // The tier is read the same way as for affixes: from the watched attribute with a
                // default of 1, and a value of zero or below is raised to 1.
                var tier = Systems.EncounterEngine.EncounterAttrWriter.GetSpawnTier(bossEntity, modeConfig?.watchedAttributePrefix ?? "brinevan:ambient", 1);
                if (tier <= 0) tier = 1;
                var participantFlags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Exactly one credited uid adds the case-insensitive "solo" flag; zero or several
                // uids add no flags. For example, [A] gives {solo} and [A, B] gives {}.
                if (participantUids != null && participantUids.Count == 1) participantFlags.Add("solo");
                // Loot is rolled at the boss's position and dimension, and the participant list
                // goes with it.
                lootRoller.ProcessLoot(definition.lootTable, tier, participantFlags,
                    bossEntity.Pos.XYZ, bossEntity.Pos.Dimension, participantUids);
            }

            // Play drop-in animation at the altar position
            TryPlayDropAnimation(bossEntity);
        }

        /// <summary>
        /// Compute group scaling for boss spawn.
        /// </summary>
        public Systems.EncounterEngine.EncounterScalingResult ComputeGroupScaling(int playerCount, float averageGearLevel = 0f)
        {
            // Falls back to a default EncounterScalingResult when no group scaler exists yet,
            // which is the case before the first spawn has run InitializeRewardBricks.
            return groupScaler?.ComputeScaling(definition?.groupScaling, playerCount, averageGearLevel)
                   ?? new Systems.EncounterEngine.EncounterScalingResult();
        }

        /// <summary>
        /// Check if a player is currently spectating.
        /// </summary>
        public bool IsPlayerSpectator(string playerUid)
        {
            // Reports false when no spectator system is running.
            return spectatorSystem?.IsSpectator(playerUid) ?? false;
        }

        /// <summary>
        /// Handle a boss-add entity death in this encounter. Returns true if add manager grants kill credit.
        /// </summary>
        public bool HandleAddDeath(Entity entity)
        {
            // Returns false when no add manager exists, so callers fall through to their own kill
            // handling.
            if (addManager == null || entity == null) return false;
            return addManager.OnEntityDeath(entity);
        }

        // ---- Boss-lifecycle brick event handlers ----

        private void OnBossPhaseChanged(string bossKey, int oldIdx, int newIdx,
            Systems.BossLifecycle.BossPhaseDefinition oldDef,
            Systems.BossLifecycle.BossPhaseDefinition newDef)
        {
            // Publishes every phase change with the old and new indices, whether or not a
            // checkpoint matches.
            QuestEvents.Publish("encounter.boss.phasechanged", new Systems.EncounterEngine.EncounterPhaseEvent
            {
                EncounterId = EncounterId,
                BossKey = bossKey,
                OldPhaseIndex = oldIdx,
                NewPhaseIndex = newIdx
            });

            // A boss phase is the stage a checkpoint is tied to; the players in range are its participants.
            var checkpoint = definition?.checkpoints?.checkpoints?.Find(c => c != null && c.stageIndex == newIdx);
            // The first checkpoint whose stageIndex equals the new phase index is reached. The
            // player set is recomputed fresh, bypassing the 300 ms cache, so it lists who is in
            // range at the moment of the transition.
            if (checkpoint != null) checkpointSystem?.ReachCheckpoint(checkpoint.checkpointId, newIdx, GetPlayersInHudRange(fresh: true).ToList());
        }

        private void OnBossEnraged(string bossKey, Entity entity)
        {
            // EntityCode is null and EntityId is 0 when the enraged entity is null.
            QuestEvents.Publish("encounter.boss.enraged", new Systems.EncounterEngine.EncounterBossEvent
            {
                EncounterId = EncounterId,
                BossKey = bossKey,
                EntityCode = entity?.Code?.ToString(),
                EntityId = entity?.EntityId ?? 0
            });
        }

        private void OnBossAddsSpawned(string bossKey, int phaseIndex, int addCount)
        {
            // Reports how many adds came in for the given phase.
            QuestEvents.Publish("encounter.boss.adds.spawned", new Systems.EncounterEngine.EncounterAddsEvent
            {
                EncounterId = EncounterId,
                BossKey = bossKey,
                PhaseIndex = phaseIndex,
                AddCount = addCount
            });
        }

        private void OnBossAllAddsDied(string bossKey, int phaseIndex)
        {
            // AddCount is fixed at 0 because the event marks that every add of the phase is dead.
            QuestEvents.Publish("encounter.boss.adds.alldead", new Systems.EncounterEngine.EncounterAddsEvent
            {
                EncounterId = EncounterId,
                BossKey = bossKey,
                PhaseIndex = phaseIndex,
                AddCount = 0
            });
        }

        // ---- Encounter-brick event handlers ----

        private void OnZonePlayerEntered(string playerUid, bool isParticipant)
        {
        }

        private void OnZonePlayerLeft(string playerUid, bool isParticipant)
        {
        }

        /// <summary>
        /// Spectator start and stop are republished with the encounter id so listeners can tell
        /// encounters apart.
        /// </summary>
        private void OnSpectatorStarted(string playerUid)
        {
            QuestEvents.Publish("encounter.spectator.started", new Systems.EncounterEngine.EncounterSpectatorEvent
            {
                EncounterId = EncounterId,
                PlayerUid = playerUid
            });
        }

        private void OnSpectatorStopped(string playerUid)
        {
            QuestEvents.Publish("encounter.spectator.stopped", new Systems.EncounterEngine.EncounterSpectatorEvent
            {
                EncounterId = EncounterId,
                PlayerUid = playerUid
            });
        }

        /// <summary>
        /// Uses the encounter id passed in by the checkpoint system rather than this orchestrator's
        /// EncounterId.
        /// </summary>
        private void OnCheckpointReached(string encounterId, string checkpointId, int stageIndex)
        {
            QuestEvents.Publish("encounter.checkpoint.reached", new Systems.EncounterEngine.EncounterCheckpointEvent
            {
                EncounterId = encounterId,
                CheckpointId = checkpointId,
                StageIndex = stageIndex
            });
        }

        // Ambient mode instances (injected after construction)
        private readonly List<AmbientEncounterMode> registeredModes = new List<AmbientEncounterMode>();

        // Throttled logging to avoid spamming (references orchestrator state)
        private readonly Dictionary<string, long> lastThrottledLogMs = new Dictionary<string, long>();
        /// <summary>
        /// Window for LogImportantThrottled: a key gets at most one Important entry per 30 s of
        /// world time, and repeats inside the window are logged at Debug level.
        /// </summary>
        private const int ThrottleLogIntervalMs = 30000;
        /// <summary>
        /// Register a mode instance. Multiple modes can share one orchestrator.
        /// The first registered mode is the "leader".
        /// </summary>
        public void RegisterMode(AmbientEncounterMode mode)
        {
            // Null and duplicate modes are ignored, so a mode is never notified twice. The HUD is
            // built when the first mode arrives unless Start already built it, which keeps a
            // single snapshot sync per orchestrator.
            if (mode == null || registeredModes.Contains(mode)) return;
            registeredModes.Add(mode);
            if (registeredModes.Count == 1 && hudSync == null)
                InitializeAmbientHud();
        }

        /// <summary>
        /// Unregister a mode instance (e.g. during admin replacement).
        /// </summary>
        public void UnregisterMode(AmbientEncounterMode mode)
        {
            if (mode == null) return;
            // Removing the last mode tears down the HUD. A later RegisterMode rebuilds it, because
            // the count is back to 1 and hudSync is null again.
            registeredModes.Remove(mode);
            if (registeredModes.Count == 0)
                DisposeAmbientHud();
        }

        /// <summary>
        /// Returns all registered modes for cleanup iteration.
        /// </summary>
        public IReadOnlyList<AmbientEncounterMode> GetRegisteredModes() => registeredModes;

        internal bool IsLeaderMode(AmbientEncounterMode mode)
        {
            // The leader is whichever mode sits at index 0. If it is unregistered, the next mode
            // in registration order becomes the leader.
            return mode != null && registeredModes.Count > 0 && registeredModes[0] == mode;
        }

        // ---- Shared modifier state ----
        // A single TemporaryModifierSystem instance is shared across all registered modes for this encounter.
        private Systems.Modifiers.TemporaryModifierSystem sharedModifierSystem;
        private string sharedActiveModifierKey;
        private double sharedNextModifierRollHours;

        /// <summary>
        /// Creates one modifier system on first call and shares it with every mode. The api passed
        /// on later calls is ignored once the instance exists, and LoadConfigs runs only on
        /// creation.
        /// </summary>
        internal Systems.Modifiers.TemporaryModifierSystem GetOrCreateModifierSystem(ICoreServerAPI api)
        {
            if (sharedModifierSystem == null)
            {
                sharedModifierSystem = new Systems.Modifiers.TemporaryModifierSystem(api);
                sharedModifierSystem.LoadConfigs();
            }
            return sharedModifierSystem;
        }

        /// <summary>
        /// Plain shared storage. The orchestrator never reads these values itself; modes use them
        /// to agree on the active modifier and the next roll time.
        /// </summary>
        internal string SharedActiveModifierKey
        {
            get => sharedActiveModifierKey;
            set => sharedActiveModifierKey = value;
        }

        internal double SharedNextModifierRollHours
        {
            get => sharedNextModifierRollHours;
            set => sharedNextModifierRollHours = value;
        }

        // ---- Shared combat event + fight coordination ----
        private void NotifyModesOfBossDefeat(string bossKey, Entity entity, DamageSource damageSource)
        {
            // Does nothing without registered modes, so the tier and quest lookups below are
            // skipped.
            if (registeredModes.Count == 0) return;

            // Resolve spawn tier from entity to get the correct questId for this tier
            var boss = modeConfig?.FindBoss(bossKey);
            // Falls back to "brinevan:ambient" when the mode config has no watched-attribute
            // prefix.
            var attrPrefix = modeConfig?.watchedAttributePrefix ?? "brinevan:ambient";
            // The default here is 0, not 1, so a missing tier can be detected and replaced by the
            // lowest configured tier key. For example, tiers {3, 1, 2} and no attribute give tier
            // 1.
            int spawnTier = Systems.EncounterEngine.EncounterAttrWriter.GetSpawnTier(entity, attrPrefix, 0);
            if (spawnTier <= 0 && boss?.tierSet?.tiers?.Count > 0)
            {
                spawnTier = boss.tierSet.tiers.OrderBy(k => k.Key).First().Key;
            }
            // The tier-specific quest id wins; the boss's base questId is used when GetQuestId
            // gives null.
            var resolvedQuestId = boss?.GetQuestId(spawnTier) ?? boss?.questId;
            // Entity id 0 stands for a missing entity; in summon mode a mode then receives the
            // event only if OwnsSummonedBoss(0) is true.
            long defeatedEntityId = entity?.EntityId ?? 0;

            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                // Skip modes that don't own this summoned boss — prevents one banner
                // instance from intercepting kills belonging to another banner instance.
                if (spawnStrategy.IsSummonMode && !mode.OwnsSummonedBoss(defeatedEntityId))
                {
                    continue;
                }
                // Each mode is isolated: an exception from one is logged and the others are still
                // notified. For every mode OnBossDefeated runs before OnSummonedBossKilled.
                try
                {
                    mode.OnBossDefeated(bossKey, resolvedQuestId, spawnTier);
                    mode.OnSummonedBossKilled();
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.Combat] Failed to notify mode of boss defeat: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Called by the damage-tap harness when a CombatEvent fires for a target
        /// bearing this orchestrator's encounter attrPrefix.
        /// Forwards the event to all registered modes so they can evaluate
        /// challenges and starter achievements.
        /// </summary>
        public void DispatchCombatEvent(string playerUid, string questId, Systems.Combat.CombatEvent ev, long entityId)
        {
            // Without modes the event is dropped.
            if (registeredModes.Count == 0) return;
            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                // Skip modes that don't own this summoned boss — prevents one banner
                // instance from receiving combat events for another banner instance's boss.
                if (spawnStrategy.IsSummonMode && !mode.OwnsSummonedBoss(entityId))
                {
                    continue;
                }
                try
                {
                    // Forwards the event unchanged. Each mode judges challenges and achievements
                    // itself, and an exception in one mode is logged without stopping the loop.
                    mode.DispatchCombatEvent(playerUid, questId, ev);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.Combat] Failed to dispatch combat event: {0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns all fight instances from registered modes (for HUD, debug, headless tests).
        /// </summary>
        public IEnumerable<object> GetActiveFightInstances()
        {
            // Lazy iterator. Modes are walked only when the caller iterates, in registration
            // order, and each item is typed as EncounterFightInstance by the foreach cast before
            // being exposed as object.
            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                foreach (Systems.EncounterEngine.Combat.EncounterFightInstance inst in mode.GetActiveFightInstances())
                    yield return inst;
            }
        }

        /// <summary>
        /// Returns the active trial modifier key from any registered mode (leader-first).
        /// </summary>
        public string GetActiveModifierKey()
        {
            // The first non-blank key in registration order wins, so the leader's modifier takes
            // priority. Returns null when no mode has one.
            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                string key = mode.GetRawModifierKey();
                if (!string.IsNullOrWhiteSpace(key))
                    return key;
            }
            return null;
        }

        /// <summary>
        /// Per-player cache for HUD player names. Populated as names are resolved.
        /// </summary>
        private readonly Dictionary<string, string> playerNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-player cumulative deaths during current boss fight.
        /// </summary>
        private readonly Dictionary<string, int> playerDeaths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-player cached boss damage for HUD display after boss despawns.
        /// </summary>
        private readonly Dictionary<string, float> playerDamageCache = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// PlayerDeath event subscription for HUD injection.
        /// Subscribed in InitializeAmbientHud, disposed in DisposeAmbientHud.
        /// </summary>
        private ArcanumLib.Events.EventBusSubscription playerDeathSub = null;

        // ---- Encounter ID ----

        /// <summary>Returns the definition's encounter ID, or null.</summary>
        public string EncounterId => definition?.encounterId;

        /// <summary>
        /// A key's timestamp changes only when an Important entry is written. A key hit every 2 s
        /// from 0 s therefore logs Important at 0 s, 30 s, 60 s and so on, with Debug entries in
        /// between. With no world, now is 0, so only the first call per key is Important.
        /// </summary>
        private void LogImportantThrottled(string key, string message, params object[] args)
        {
            long nowMs = sapi?.World?.ElapsedMilliseconds ?? 0L;
            if (lastThrottledLogMs.TryGetValue(key, out long last) && nowMs - last < ThrottleLogIntervalMs)
            {
                var formatted = FormatThrottledMessage(message, args);
                QuestLog.Debug("encounter/combat", "[AmbientEncounterOrchestrator.Throttled] {0}", formatted.msg);
                return;
            }
            lastThrottledLogMs[key] = nowMs;
            QuestLog.Important("encounter/combat", message, args);
        }

        /// <summary>
        /// Builds the text for the Debug path. The Exception part of the returned tuple is null on
        /// every path.
        /// </summary>
        private static (string msg, Exception ex) FormatThrottledMessage(string message, object[] args)
        {
            if (args == null || args.Length == 0 || string.IsNullOrEmpty(message))
                return (message, null);
            try
            {
                // string.Format throws FormatException on a bad placeholder. The catch then
                // appends the raw arguments instead, for example "x {5}" with one argument "a"
                // becomes "x {5} | args: a".
                return (string.Format(message, args), null);
            }
            catch (FormatException)
            {
                // Messages that can't be formatted fall back to manual concatenation.
                return (message + " | args: " + string.Join(", ", args.Select(a => a?.ToString() ?? "null")), null);
            }
        }

        /// <summary>Encounter definition.</summary>
        public Systems.EncounterEngine.EncounterDefinition Definition => definition;
        /// <summary>Encounter mode config.</summary>
        public Systems.EncounterEngine.EncounterModeConfig ModeConfig => modeConfig;
        /// <summary>Shared anchor store.</summary>
        public Systems.EncounterEngine.AmbientAnchorStore AnchorStore => anchorStore;
        /// <summary>Shared rotation system.</summary>
        public Systems.BossLifecycle.BossRotationSystem RotationSystem => rotationSystem;
        /// <summary>Shared boss spawn lifecycle.</summary>
        public Systems.BossLifecycle.BossSpawnLifecycle SpawnLifecycle => spawnLifecycle;

        /// <summary>True if the spawn strategy is a summon (banner) mode.</summary>
        public bool IsSummonMode() => spawnStrategy?.IsSummonMode ?? false;

        /// <summary>
        /// Sets the active rotation count on the rotation system.
        /// </summary>
        public void SetRotationActiveCount(int count)
        {
            // Does nothing when no rotation system is present.
            rotationSystem?.SetActiveCount(count);
        }

        /// <summary>
        /// Snapshot of the rotation's active keys, taken in Start and after each
        /// OnRotationAdvanced. It is compared with the new keys to find outgoing bosses and the
        /// previous quest id.
        /// </summary>
        private List<string> lastActiveKeys = new List<string>();

        // ---- Spawn animation state machine ----
        private enum SpawnAnimState { Idle, Playing, Complete }
        /// <summary>
        /// Idle becomes Playing in TryStartSpawnAnimation. TickSpawnAnimation sets Complete while
        /// it spawns the boss, then Idle. CancelSpawnAnimation returns any state to Idle.
        /// </summary>
        private SpawnAnimState spawnAnimState = SpawnAnimState.Idle;

        // ---- Ambient Boss HUD (local synchronization) ----
        private Systems.EncounterEngine.EncounterHudSnapshotSync hudSync;
        /// <summary>
        /// Looked up on the first achievement merge and then reused.
        /// </summary>
        private Achievements.AchievementSystem _achievementSystem;
        /// <summary>
        /// World ElapsedMilliseconds at spawn, with 0 meaning no fight seen. Together with
        /// fightEndMs it decides which snapshot BuildAmbientHudSnapshot builds and what
        /// ComputeElapsedMs reports.
        /// </summary>
        private long fightStartMs;
        /// <summary>
        /// Set when a fight ends and reset to 0 on spawn. A non-zero value while bossSpawnedForHud
        /// is false is the post-fight hold, shown as Completed.
        /// </summary>
        private long fightEndMs;
        /// <summary>
        /// True from a HUD spawn callback or a relink until the fight ends. The end-of-fight
        /// handlers check it so a second call does nothing.
        /// </summary>
        private bool bossSpawnedForHud;
        /// <summary>
        /// In-game total hours at spawn. HasFreshTag ignores hit tags stamped before this time.
        /// </summary>
        private double _fightStartTotalHours;
        /// <summary>
        /// Boss key of the fight in progress or just finished. Achievement rows use it in
        /// preference to the rotation's active boss.
        /// </summary>
        private string _hudBossKey;
        /// <summary>
        /// Last computed fight length in minutes. It is returned frozen during the post-fight hold
        /// and whenever the boss attributes cannot be read.
        /// </summary>
        private double _lastFightElapsedMin;
        /// <summary>
        /// Real-clock Unix seconds at spawn. Achievement unlock times are compared with it so that
        /// only achievements earned during this fight show as Passed.
        /// </summary>
        private long _fightStartUtcSec;
        private string lastBossName;
        private readonly List<string> _hudZoneIds = new List<string>();
        /// <summary>
        /// One (x, y, z, dim, range) tuple per registered zone. RefreshHudZones compares against it
        /// to avoid re-registering zones that have not changed.
        /// </summary>
        private readonly List<(double x, double y, double z, int dim, float range)> _hudPoints =
            new List<(double x, double y, double z, int dim, float range)>();
        /// <summary>
        /// For each player uid, the tag names seen during the current fight, such as explosion-hit.
        /// Once added they stay until the next spawn clears the map, even if the player's attribute
        /// is reset.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _fightBrokenTags =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private long hudTickListenerId;
        /// <summary>
        /// Period of the HUD tick, which is also handed to the snapshot sync object.
        /// </summary>
        private const int HudTickIntervalMs = 500;
        private long _lastIdleHudMarkMs;
        /// <summary>
        /// While idle, players in range are marked dirty at most once per this interval.
        /// </summary>
        private const int IdleHudRefreshMs = 5000;

        // In-range player cache with TTL
        private HashSet<string> _hudInRangeCache;
        private long _hudInRangeCacheMs;
        /// <summary>
        /// The in-range set is reused for 300 ms unless a caller asks for a fresh one.
        /// </summary>
        private const int HudInRangeCacheTtlMs = 300;

        // ---- Optional relocation state (runtime-only, not persisted) ----
        private double nextRelocateAtTotalHours;

        // ---- Per-point spawn animation ----
        private long spawnAnimStartMs;
        private long spawnAnimParticleTickId;
        /// <summary>
        /// The spawn position raised by one block. It is set when the animation starts and cleared
        /// to null when it finishes or is cancelled.
        /// </summary>
        private Vec3d spawnAnimCenter;

        // ---- Spawn state ----
        private int currentPointIndex;
        /// <summary>
        /// In-game hour until which the boss counts as dead, with 0 meaning no cooldown. OnTick
        /// skips spawning while now is earlier than this value.
        /// </summary>
        private double deadUntilTotalHours;
        /// <summary>
        /// Orchestrator-level belief that its boss is in the world. TrySpawnOrStartAnimation
        /// refuses to spawn while it is true.
        /// </summary>
        private bool isSpawned;

        public AmbientEncounterOrchestrator(
            ICoreServerAPI sapi,
            Systems.BossLifecycle.BossSpawnLifecycle spawnLifecycle,
            Systems.BossLifecycle.IBossEntityTracker entityTracker,
            Systems.BossLifecycle.BossRotationSystem rotationSystem,
            Systems.EncounterEngine.AmbientAnchorStore anchorStore,
            Systems.EncounterEngine.EncounterDefinition definition)
        {
            this.sapi = sapi;
            this.spawnLifecycle = spawnLifecycle;
            this.entityTracker = entityTracker;
            this.rotationSystem = rotationSystem;
            this.anchorStore = anchorStore;
            this.definition = definition;
            this.modeConfig = definition?.mode;
            // The registry receives a null spawn mode when the definition has no mode config.
            this.spawnStrategy = Systems.EncounterEngine.SpawnStrategies.BossSpawnStrategyRegistry.Get(modeConfig?.spawnMode, sapi?.Logger);

            // Configure rotation interval and register entries
            if (modeConfig != null)
            {
                // Rotation length in hours is rotationDays times the calendar's hours per day,
                // with 24 when the calendar is unavailable. For example, 7 days on a 24-hour day
                // gives 168 hours per entry.
                double hoursPerDay = sapi?.World?.Calendar?.HoursPerDay ?? 24.0;
                rotationSystem.SetRotationInterval(modeConfig.rotationDays * hoursPerDay);

                if (modeConfig.bosses != null)
                {
                    foreach (var boss in modeConfig.bosses)
                    {
                        if (boss == null) continue;
                        // Every configured boss gets the same interval and is registered with the
                        // tracker; null entries are skipped.
                        rotationSystem.RegisterEntry(boss.bossKey, modeConfig.rotationDays * hoursPerDay);
                        entityTracker.RegisterBossKey(boss.bossKey);
                    }
                    // OnRotated is subscribed only when a boss list exists. Dispose removes the
                    // handler in every case, and removing a handler that was never added does
                    // nothing.
                    rotationSystem.OnRotated += OnRotationAdvanced;
                }
                else
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Encounter '{0}' mode has no bosses; rotation disabled.", definition?.encounterId);
                }
            }

            // Subscribe to lifecycle events
            spawnLifecycle.OnBossSpawned += OnBossSpawned;
            // Subscribed in the constructor, before Start, so spawn and despawn reports that
            // arrive early are still handled. Dispose removes them.
            spawnLifecycle.OnBossDespawned += OnBossDespawned;
        }

        public void Start()
        {
            // Without a mode config Start does nothing: no restore, no tick and no HUD.
            // RestoreState runs first because it sets the rotation's active key, which the relink
            // step and the active-key snapshot below both read.
            if (sapi == null || modeConfig == null) return;

            // Restore saved state
            RestoreState();

            // Link live boss entity into HUD state if found in unloaded chunks
            RelinkActiveBossIfAlive();

            // Initialize tracking with active keys from rotation system
            var activeKeys = rotationSystem.GetActiveKeys();
            // A copy is kept so later changes inside the rotation system do not alter this
            // baseline.
            lastActiveKeys = new List<string>(activeKeys);

            // Prime entity tracker with activity state
            if (modeConfig.bosses != null)
            foreach (var boss in modeConfig.bosses)
            {
                if (boss == null) continue;
                // In summon mode every boss is marked active whatever the rotation says, because
                // banners spawn them on demand. Otherwise only keys the rotation reports active
                // are marked, compared without regard to case.
                bool isActive = spawnStrategy.IsSummonMode
                             || activeKeys.Any(k => string.Equals(k, boss.bossKey, StringComparison.OrdinalIgnoreCase));
                entityTracker.SetActive(boss.bossKey, isActive);
            }

            // Register game tick listener
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 2000, 0);

            // Skipped when RegisterMode already built the HUD.
            if (hudSync == null)
                InitializeAmbientHud();
        }
        /// <summary>
        /// Returns the currently active boss entry based on rotation.
        /// </summary>
        public Systems.EncounterEngine.AmbientBossEntry GetActiveBoss()
        {
            if (modeConfig == null) return null;

            // The rotation's active key is matched against the config without regard to case.
            string activeKey = rotationSystem.GetActiveKey();
            if (!string.IsNullOrWhiteSpace(activeKey))
            {
                var match = modeConfig.bosses.Find(b => b != null && string.Equals(b.bossKey, activeKey, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }

            // Fallback: first boss (for continuous spawn)
            if (modeConfig.bosses != null && modeConfig.bosses.Count > 0)
            {
                // When nothing matches, the first configured boss is returned and written back as
                // the active key, so this getter can change rotation state. For example, active
                // key "wolf" with config [bear, elk] makes bear active. Only index 0 is tried.
                var fallback = modeConfig.bosses[0];
                if (fallback != null)
                {
                    rotationSystem.SetActiveKey(fallback.bossKey);
                    return fallback;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds boss config by exact key match.
        /// </summary>
        public Systems.EncounterEngine.AmbientBossEntry FindConfigBoss(string bossKey)
        {
            // Key comparison ignores case; blank keys and a missing mode config give null.
            if (modeConfig == null || string.IsNullOrWhiteSpace(bossKey)) return null;
            return modeConfig.bosses.Find(b => string.Equals(b.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Yields every boss in the encounter that currently has a live, alive tracked
        /// entity — regardless of rotation active state. Summon-mode bosses (banners)
        /// appear here even when their per-config 'active' flag is false.
        /// Use this for camera-look / cast / nearest-boss enumeration; keep
        /// <see cref="GetActiveBoss"/> for rotation/spawn logic.
        /// </summary>
        public IEnumerable<(Systems.EncounterEngine.AmbientBossEntry boss, Entity entity)> GetAliveTrackedBosses()
        {
            // Lazy iterator in config order. Bosses without a key, and bosses whose tracked entity
            // is missing or dead, are skipped.
            if (modeConfig?.bosses == null || entityTracker == null) yield break;
            foreach (var boss in modeConfig.bosses)
            {
                if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;
                var entity = entityTracker.GetTrackedEntity(boss.bossKey);
                if (entity != null && entity.Alive) yield return (boss, entity);
            }
        }

        /// <summary>
        /// Creates a runtime adapter for the currently active boss.
        /// </summary>
        public Systems.EncounterEngine.AmbientSpawnAdapter GetActiveAdapter()
        {
            var activeBoss = GetActiveBoss();
            if (activeBoss == null) return null;

            // A new adapter is built on each call. It is handed a lambda that queries the anchor
            // store, not a fixed list of points.
            return new Systems.EncounterEngine.AmbientSpawnAdapter(activeBoss, modeConfig, () => anchorStore.GetOrderedPoints(EncounterId));
        }

        public void Dispose()
        {
            // The disposed flag makes repeat calls return at once. The HUD and animation are torn
            // down first, then the bricks, then event subscriptions and the tick listener, and
            // finally any scheduled rotation is cancelled.
            if (disposed) return;
            disposed = true;

            DisposeAmbientHud();
            CancelSpawnAnimation();
            CleanupBossBricks();
            CleanupEncounterBricks();

            // Unsubscribe lifecycle events
            spawnLifecycle.OnBossSpawned -= OnBossSpawned;
            spawnLifecycle.OnBossDespawned -= OnBossDespawned;
            rotationSystem.OnRotated -= OnRotationAdvanced;

            // Detach defeat event
            if (defeatHandler != null)
            {
                // Only the quest-flow handler is removed here; DisposeAmbientHud, called above,
                // has already removed the HUD handler.
                defeatHandler.OnBossDefeated -= OnBossDefeated;
            }

            if (sapi != null && tickListenerId != 0)
            {
                sapi.Event.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }

            rotationSystem.CancelScheduledRotation();
        }

        /// <summary>
        /// Returns the defeat handler, creating it on first use.
        /// </summary>
        public Systems.BossLifecycle.BossDefeatHandler GetDefeatHandler()
        {
            // Created at most once, and null while sapi or spawnLifecycle is missing. HUD setup
            // and ProcessBossDeath both go through here, so whichever runs first creates it.
            if (defeatHandler == null && sapi != null && spawnLifecycle != null)
            {
                defeatHandler = new Systems.BossLifecycle.BossDefeatHandler(sapi, spawnLifecycle);
                defeatHandler.OnBossDefeated += OnBossDefeated;
            }
            return defeatHandler;
        }

        /// <summary>
        /// Called from the OnEntityDeath patch to route boss death through the defeat handler.
        /// </summary>
        public void OnEntityDeath(Entity entity, DamageSource damageSource)
        {
            // Checks run in order: add deaths first, then boss clones, then the boss key. An
            // entity the add manager accepts never reaches boss handling.
            if (disposed || modeConfig == null || entity == null) return;

            // Route add entities to add manager
            if (addManager != null && addManager.OnEntityDeath(entity))
                return;

            // Skip boss clones — clones share the boss's QuestTargetId
            // but must not trigger main boss death flow.
            if (entity.WatchedAttributes?.GetBool("brinevan:bossclone", false) == true)
                return;

            // The quest target id serves as the boss key; entities without one are ignored.
            string bossKey = entity.GetQuestTargetId();
            if (string.IsNullOrWhiteSpace(bossKey)) return;

            // Check active boss first
            var active = GetActiveBoss();
            // The active boss is tried first. The loop below lets a non-active configured boss,
            // such as a summoned one, still be processed. Both comparisons ignore case.
            if (active != null && string.Equals(bossKey, active.bossKey, StringComparison.OrdinalIgnoreCase))
            {
                ProcessBossDeath(entity, damageSource, active);
                return;
            }

            // Check secondary bosses
            if (modeConfig.bosses != null)
            {
                foreach (var boss in modeConfig.bosses)
                {
                    if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;
                    if (string.Equals(bossKey, boss.bossKey, StringComparison.OrdinalIgnoreCase))
                    {
                        ProcessBossDeath(entity, damageSource, boss);
                        return;
                    }
                }
            }
        }

        private void ProcessBossDeath(Entity entity, DamageSource damageSource, Systems.EncounterEngine.AmbientBossEntry boss)
        {
            // Without a defeat handler the death is ignored by this orchestrator.
            var handler = GetDefeatHandler();
            if (handler == null) return;

            string watchedPrefix = modeConfig.watchedAttributePrefix ?? "brinevan:ambient";
            // Tier resolution tries several attribute sources; 0 means untiered.
            int spawnTier = ResolveSpawnTier(entity, watchedPrefix, boss);

            // Modes that declare an achievementEventType get that type; otherwise tiered
            // kills default to "trialkill" and untiered kills get none.
            string achievementEventType =
                definition?.achievementEventType
                ?? (spawnTier > 0 ? "trialkill" : null);

            // The tier number as text becomes the achievement extra, and untiered kills get null.
            // For example, tier 3 with no declared event type gives type "trialkill" and extra
            // "3".
            string achievementId = spawnTier > 0 ? spawnTier.ToString() : null;

            double hoursPerDay = sapi.World?.Calendar?.HoursPerDay ?? 24.0;
            // The normal respawn delay comes from the mode config for this boss and may be
            // replaced below.
            double respawnHours = modeConfig.GetRespawnHours(boss);

            // When this encounter is a banner (summon) boss, use the tier-specific anchor cooldown
            // so each banner instance tracks its own respawn window independently from the base encounter.
            if (spawnStrategy.IsSummonMode)
            {
                const int defaultSummonTierFallback = 1;
                int resolvedTier = spawnTier > 0 ? spawnTier : defaultSummonTierFallback;
                // Summon mode replaces the respawn delay with the tier's anchor cooldown in days
                // times hours per day, using tier 1 for an untiered kill. For example, a 2-day
                // cooldown on a 24-hour calendar gives 48 hours.
                respawnHours = modeConfig.GetAnchorCooldownDays(resolvedTier) * hoursPerDay;
            }

            // Stamp the boss name key so chat and broadcasts can resolve the localized name.
            if (!string.IsNullOrWhiteSpace(boss.nameKey))
                entity.SetAndMarkDirty("brinevan:bossNameLangKey", boss.nameKey);

            // The follow-up below runs only when HandleDeath returns true. On false, no cooldown
            // is set here and no rewards are scheduled.
            bool shouldCallback = handler.HandleDeath(
                entity: entity,
                damageSource: damageSource,
                bossKey: boss.bossKey,
                respawnHours: respawnHours,
                sourceTag: "ambient",
                achievementEventType: achievementEventType,
                achievementExtra: achievementId,
                deathEffectEnabled: modeConfig.deathEffectEnabled,
                deathEffectRadius: modeConfig.deathEffectRadius,
                deathDespawnDelayMs: modeConfig.deathDespawnDelayMs,
                deathEffectSound: modeConfig.deathEffectSound,
                deathEffectType: modeConfig.deathEffectType);

            if (shouldCallback)
            {
                // Mark encounter as dead IMMEDIATELY so re-entering players
                // don't see a spawn flash while death effects play.
                isSpawned = false;
                double nowHostileDeath = sapi.World?.Calendar?.TotalHours ?? 0;
                // Dead-until is now plus respawnHours in in-game hours. A death at 1000.0 h with a
                // 48 h respawn blocks spawning until 1048.0 h. OnBossDefeated can also write this
                // field from the handler's own respawn time.
                deadUntilTotalHours = nowHostileDeath + respawnHours;

                // Credited uids are read before any cleanup, so the reward step gets the players
                // the handler counted for this kill.
                var creditedUids = handler.GetCreditedUids(entity);

                // Release boss bricks, then defer the rewards briefly.
                CleanupBossBricks();
                // Values are copied into locals so the deferred callback uses this death's data
                // even if fields change before it runs.
                var capturedEntity = entity;
                var capturedBoss = boss;
                var capturedTier = spawnTier;
                var capturedUids = creditedUids;
                var capturedEncounterId = EncounterId;
                // Runs 50 ms later under a key built from the encounter id and entity id. All four
                // steps share one try in the order loot, leaderboard, rune currency, reputation,
                // so an exception stops the remaining steps for this death.
                QuestDeferred.Schedule(
                    $"ambient-death-rewards-{capturedEncounterId}-{capturedEntity?.EntityId}",
                    () =>
                    {
                        try
                        {
                            ProcessBossDeathBricks(capturedEntity, capturedBoss.bossKey, capturedUids);
                            RecordAmbientLeaderboardResult(capturedEntity, capturedBoss, capturedTier, capturedUids);
                            AwardRuneCurrencyForBossDeath(capturedBoss, capturedUids);
                            AwardReputationForBossDeath(capturedBoss, capturedUids);
                        }
                        catch (Exception e)
                        {
                            QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Deferred death rewards failed for encounterId='{0}': {1}", capturedEncounterId, e);
                        }
                    },
                    50);
            }
        }

        private int ResolveSpawnTier(Entity entity, string attrPrefix, Systems.EncounterEngine.AmbientBossEntry boss)
        {
            // Tries four sources in order and returns the first positive tier: the encounter
            // watched attribute, the entity's "spawnTier" tier attribute, the kill-action tier
            // attribute, then a reverse lookup of the summoning quest id in the tier set. Returns
            // 0 for untiered.
            int tier = Systems.EncounterEngine.EncounterAttrWriter.GetSpawnTier(entity, attrPrefix, 0);
            if (tier > 0) return tier;

            tier = entity.GetTierAttributeInt("spawnTier", 0);
            if (tier > 0) return tier;

            tier = entity.WatchedAttributes?.GetInt("brinevan:killaction:spawntier", 0) ?? 0;
            if (tier > 0) return tier;

            // Secondary: resolve tier from summoning quest ID mapping to tier set
            string summoningQuestId = GetSummoningQuestId(entity, attrPrefix);
            if (!string.IsNullOrWhiteSpace(summoningQuestId) && boss?.tierSet?.tiers != null)
            {
                // Returns the key of a tier whose quest id equals the summoning quest id, ignoring
                // case.
                foreach (var kvp in boss.tierSet.tiers)
                {
                    if (kvp.Value != null && string.Equals(kvp.Value.questId, summoningQuestId, StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Key;
                    }
                }
            }

            return 0;
        }

        private static string GetSummoningQuestId(Entity entity, string attrPrefix)
        {
            var attrs = entity?.WatchedAttributes;
            if (attrs == null) return null;
            // Try encounter prefix first, then global fallbacks
            var result = attrs.GetString(attrPrefix + ":summoningQuestId");
            if (!string.IsNullOrWhiteSpace(result)) return result;
            // Fallbacks: ambient, encounter, trial (in priority order)
            foreach (var prefix in new[] { "brinevan:ambient", "brinevan:encounter", "brinevan:trial" })
            {
                // The encounter's own prefix is skipped in the fallback list because it was
                // already read above.
                if (string.Equals(prefix, attrPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                result = attrs.GetString(prefix + ":summoningQuestId");
                if (!string.IsNullOrWhiteSpace(result)) return result;
            }
            return null;
        }

        /// <summary>
        /// Grants the boss's configured rune currency to each credited player. Nothing is awarded
        /// without a rune id, a positive amount and at least one credited uid, or when the rune
        /// system is not loaded.
        /// </summary>
        private void AwardRuneCurrencyForBossDeath(Systems.EncounterEngine.AmbientBossEntry boss, IReadOnlyList<string> creditedUids)
        {
            if (sapi == null || boss?.runeCurrency == null) return;
            if (string.IsNullOrWhiteSpace(boss.runeCurrency.runeId) || boss.runeCurrency.amount <= 0) return;
            if (creditedUids == null || creditedUids.Count == 0) return;

            var runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>();
            if (runeSystem == null) return;

            foreach (string uid in creditedUids)
            {
                if (string.IsNullOrWhiteSpace(uid)) continue;
                // Only players online at reward time receive currency; offline credited players
                // are skipped and not retried.
                var player = QuestOnlinePlayers.GetByUid(uid);
                if (player?.Entity == null) continue;

                // Each player is handled on its own, so a failure for one is logged and the rest
                // are still paid.
                try
                {
                    runeSystem.AddRuneCurrency(player, boss.runeCurrency.runeId, boss.runeCurrency.amount);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[AmbientEncounterOrchestrator] Failed to award rune currency for boss {0} to {1}: {2}", boss.bossKey, uid, ex);
                }
            }
        }

        private void AwardReputationForBossDeath(Systems.EncounterEngine.AmbientBossEntry boss, IReadOnlyList<string> creditedUids)
        {
            if (sapi == null || boss?.reputation == null) return;
            // The amount may be negative; only zero is rejected.
            if (string.IsNullOrWhiteSpace(boss.reputation.id) || boss.reputation.amount == 0) return;
            if (creditedUids == null || creditedUids.Count == 0) return;

            var repSystem = sapi.ModLoader.GetModSystem<ReputationSystem>();
            if (repSystem == null) return;

            // The scope defaults to "npc". A scope that does not parse cancels the award for every
            // player.
            if (!repSystem.TryParseScope(boss.reputation.scope ?? "npc", out ReputationScope scope)) return;

            foreach (string uid in creditedUids)
            {
                if (string.IsNullOrWhiteSpace(uid)) continue;
                var player = QuestOnlinePlayers.GetByUid(uid);
                if (player?.Entity == null) continue;

                try
                {
                    // The change is applied as an absolute value, current plus amount. For
                    // example, current 40 and amount 15 set the value to 55.
                    int current = repSystem.GetReputationValue(player, scope, boss.reputation.id);
                    repSystem.ApplyReputationChange(sapi, player, scope, boss.reputation.id, current + boss.reputation.amount, false);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[AmbientEncounterOrchestrator] Failed to award reputation for boss {0} to {1}: {2}", boss.bossKey, uid, ex);
                }
            }
        }

        private void OnBossDefeated(string bossKey, Entity entity, DamageSource damageSource, double respawnAtTotalHours)
        {
            // The respawn time from the defeat handler replaces whatever cooldown is currently
            // stored.
            deadUntilTotalHours = respawnAtTotalHours;

            string defeatedQuestId = null;

            // Resolve quest ID from active boss config as primary source.
            var active = GetActiveBoss();
            // The quest id is taken from the active boss even when the defeated key belongs to
            // another boss. The configured bosses are searched by the defeated key only when the
            // active boss has no quest id.
            defeatedQuestId = active?.questId;

            // If no quest ID from active boss, search all configured bosses by bossKey
            if (string.IsNullOrWhiteSpace(defeatedQuestId) && modeConfig?.bosses != null)
            {
                foreach (var boss in modeConfig.bosses)
                {
                    if (boss != null && string.Equals(boss.bossKey, bossKey, StringComparison.OrdinalIgnoreCase))
                    {
                        defeatedQuestId = boss.questId;
                        break;
                    }
                }
            }

            // The "ambient.boss.defeated" event carries only the boss key and is published only
            // when some quest id was found. Mode notification below happens either way.
            if (!string.IsNullOrWhiteSpace(defeatedQuestId))
            {
                QuestEvents.Publish("ambient.boss.defeated", new Events.BossEvent
                {
                    BossKey = bossKey
                });
            }

            // Notify all registered modes of defeat
            NotifyModesOfBossDefeat(bossKey, entity, damageSource);
        }

        /// <summary>
        /// Records a ranked encounter result for every credited player so the boss
        /// encounter leaderboard is populated, including the deaths counted during the fight.
        /// </summary>
        private void RecordAmbientLeaderboardResult(
            Entity entity,
            Systems.EncounterEngine.AmbientBossEntry boss,
            int spawnTier,
            IReadOnlyList<string> creditedUids)
        {
            if (sapi == null || creditedUids == null || creditedUids.Count == 0) return;

            // Both systems are optional; when one is missing, its record call is skipped by the
            // null-conditional call.
            var progressionSystem = sapi.ModLoader.GetModSystem<Systems.Reputation.PlayerProgressionSystem>();
            var questSystem = sapi.ModLoader.GetModSystem<QuestSystem>();
            var syncService = questSystem?.GetDbSyncService();

            // Use the HUD fight start timestamp (set at spawn time), falling back to the entity
            if (fightStartMs <= 0)
                fightStartMs = WatchedAttributeReadExtensions.GetLongSafe(entity.WatchedAttributes, "spawnTimeMs", 0L);
            // Without a start time from the HUD or the entity's spawnTimeMs attribute nothing is
            // recorded. A start time read from the entity is also stored into fightStartMs.
            if (fightStartMs <= 0) return;

            long killNowMs = sapi.World.ElapsedMilliseconds;
            // Elapsed time is kill time minus fight start in world milliseconds. For example,
            // start 120000 and kill 300000 give 180000 ms, which is 180 s or 3.0 minutes.
            long elapsedMs = killNowMs - fightStartMs;
            // A zero or negative span, such as a start time from another clock base, records
            // nothing.
            if (elapsedMs <= 0) return;

            double elapsedSeconds = elapsedMs / 1000.0;
            double elapsedMinutes = elapsedSeconds / 60.0;

            string encounterId = definition?.encounterId;
            if (string.IsNullOrWhiteSpace(encounterId)) return;

            // Append tier suffix to separate leaderboards per quality level
            string tierSuffix = "";
            if (spawnTier > 0)
            {
                tierSuffix = spawnTier.ToString();
                // Tiered results go to a separate leaderboard id "encounterId:tier", for example
                // "crypt:2". The DB record keeps the base id and passes the tier as a suffix
                // instead.
                encounterId = encounterId + ":" + spawnTier;
            }

            // Sum deaths from all credited players in this fight
            int totalDeaths = 0;
            // Deaths are summed over all credited players, and the same team total is written for
            // each of them. For example, A with 2 deaths and B with 1 give both records 3.
            foreach (string uid in creditedUids)
            {
                if (playerDeaths is { } && playerDeaths.TryGetValue(uid, out int d))
                    totalDeaths += d;
            }

            foreach (var uid in creditedUids)
            {
                if (string.IsNullOrWhiteSpace(uid)) continue;

                // Progression gets the time in minutes, and the DB queue below gets it in seconds;
                // the challenge count is 0 in both.
                progressionSystem?.RecordEncounterResult(
                    uid, encounterId, "time", elapsedMinutes, 0, elapsedMinutes,
                    deaths: totalDeaths, challengeCount: 0);

                var player = QuestOnlinePlayers.GetByUid(uid);

                // The player name is null for credited players who are offline at this point.
                syncService?.QueueEncounterRecord(
                    uid, player?.PlayerName,
                    definition?.encounterId, tierSuffix, "time",
                    elapsedSeconds, 0, totalDeaths, 0, true);
            }
        }

        // ---- Drop-in animation helpers ----

        private void TryPlayDropAnimation(Entity bossEntity)
        {
            // Nothing plays without a valid drop animation section.
            var dropCfg = definition?.dropAnimation;
            if (dropCfg == null || !dropCfg.IsValid()) return;

            // Find the altar anchor point for bone orb spawn position
            if (sapi == null || bossEntity == null) return;

            var orderedPoints = anchorStore?.GetOrderedPoints(EncounterId);
            if (orderedPoints == null || orderedPoints.Count == 0) return;

            // The first ordered anchor point is used as the altar. X and Z are centred on the
            // block, and Y is raised by the point's YOffset, or by 1 when the offset is zero or
            // less. For example, point (10, 64, -5) with offset 0 gives (10.5, 65, -4.5).
            var altarPoint = orderedPoints[0];
            var altarPos = new Vec3d(altarPoint.X + 0.5, altarPoint.Y + (altarPoint.YOffset > 0f ? altarPoint.YOffset : 1.0), altarPoint.Z + 0.5);
            int dim = altarPoint.Dimension;

            // delaySeconds is converted to milliseconds and negatives become 0; for example, 1.5 s
            // becomes 1500 ms.
            int delayMs = Math.Max(0, (int)(dropCfg.delaySeconds * 1000.0));
            // Sound, server particles and the client packet run together after the delay under one
            // try, and the key carries the encounter id.
            QuestDeferred.Schedule(
                "ambient-drop-" + EncounterId,
                () =>
                {
                    try
                    {
                        PlayDropAnimationSound(dropCfg, altarPos);
                        SpawnDropAnimationParticles(dropCfg, altarPos);
                        BroadcastDropAnimationPacket(dropCfg, altarPos, dim);
                    }
                    catch (Exception e)
                    {
                        QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Drop animation failed for '{0}': {1}", EncounterId, e);
                    }
                },
                delayMs);
        }

        /// <summary>
        /// Plays nothing when no sound is configured; a playback error is logged, not thrown.
        /// </summary>
        private void PlayDropAnimationSound(Systems.EncounterEngine.EncounterDropAnimationConfig cfg, Vec3d pos)
        {
            if (string.IsNullOrWhiteSpace(cfg.sound)) return;
            try
            {
                BossEffectPlayer.PlaySoundAt(sapi, pos, cfg.sound, cfg.soundVolume, cfg.soundPitch);
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to play drop animation sound '{0}': {1}", cfg.sound, e);
            }
        }

        private void SpawnDropAnimationParticles(Systems.EncounterEngine.EncounterDropAnimationConfig cfg, Vec3d center)
        {
            if (string.IsNullOrWhiteSpace(cfg.particleType)) return;

            // Config values are raised to minimums: radius at least 0.5, height at least 1 and
            // intensity at least 1, and a color of 0 means bone white. Particle counts scale with
            // intensity; a spiral at intensity 3 emits 108.
            int color = cfg.particleColor != 0 ? cfg.particleColor : ParticleUtils.Colors.BoneWhite;
            float radius = Math.Max(0.5f, cfg.particleRadius);
            float height = Math.Max(1f, cfg.particleHeight);
            int intensity = Math.Max(1, cfg.particleIntensity);

            try
            {
                // Type names are matched after lowering case. An unknown name only logs a warning
                // and emits nothing.
                switch (cfg.particleType.ToLowerInvariant())
                {
                    case "spiral":
                        ParticleUtils.SpawnSpiral(sapi, center, radius, height, color, 36 * intensity, 0.25f);
                        break;
                    case "auraring":
                        ParticleUtils.SpawnAuraRing(sapi, center, radius, color, 20 * intensity, 0.4f);
                        break;
                    case "aurasphere":
                        ParticleUtils.SpawnAuraSphere(sapi, center, radius, color, 24 * intensity, 0.3f);
                        break;
                    case "falling":
                        ParticleUtils.SpawnFalling(sapi, center, radius, height, color, 20 * intensity, 0.25f);
                        break;
                    case "embers":
                        ParticleUtils.SpawnEmbers(sapi, center, radius, 15 * intensity, 0.2f);
                        break;
                    case "pillar":
                        ParticleUtils.SpawnPillar(sapi, center, height, radius, color, 20 * intensity);
                        break;
                    case "shockwave":
                        ParticleUtils.SpawnShockwave(sapi, center, radius, color, 30 * intensity, 0.5f);
                        break;
                    case "boneshatter":
                        QuestParticleUtils.SpawnBoneShatter(sapi, center, radius, intensity);
                        break;
                    case "primalhowl":
                        QuestParticleUtils.SpawnPrimalHowl(sapi, center, radius, 20 * intensity);
                        break;
                    case "stonecrumble":
                        QuestParticleUtils.SpawnStoneCrumble(sapi, center, radius, intensity);
                        break;
                    case "cryptchainpulse":
                        QuestParticleUtils.SpawnCryptChainPulse(sapi, center, radius, 16 * intensity);
                        break;
                    default:
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Unknown particle type '{0}' in dropAnimation.", cfg.particleType);
                        break;
                }
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to spawn drop animation particles: {0}", e);
            }
        }

        private void BroadcastDropAnimationPacket(Systems.EncounterEngine.EncounterDropAnimationConfig cfg, Vec3d center, int dim)
        {
            try
            {
                // The packet carries the raw config values, not the raised ones used for server
                // particles. It also includes the screen-shake settings, which the server does not
                // act on itself.
                var pkt = new Systems.EncounterEngine.EncounterDropAnimationPacket
                {
                    encounterId = EncounterId,
                    posX = center.X,
                    posY = center.Y,
                    posZ = center.Z,
                    screenShake = cfg.screenShake,
                    shakeDurationSeconds = cfg.shakeDurationSeconds,
                    particleType = cfg.particleType,
                    particleColor = cfg.particleColor,
                    particleRadius = cfg.particleRadius,
                    particleHeight = cfg.particleHeight,
                    particleIntensity = cfg.particleIntensity,
                    sound = cfg.sound,
                    soundVolume = cfg.soundVolume,
                    soundPitch = cfg.soundPitch
                };
                // Sent to every client on the HUD channel; no range or dimension filter is applied
                // here.
                sapi.Network.GetChannel("brinevan-encounter-hud")
                    .BroadcastPacket(pkt);
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to broadcast drop animation packet: {0}", e);
            }
        }

        // ---- Ambient HUD initialization / cleanup ----

        private void InitializeAmbientHud()
        {
            // Without a definition there is nothing to show, and no HUD is built.
            if (sapi == null || definition == null) return;

            try
            {
                // The sync object calls BuildAmbientHudSnapshot for each player it sends to. Zones
                // are registered right away so the first tick already has in-range players.
                hudSync = new Systems.EncounterEngine.EncounterHudSnapshotSync(sapi, "brinevan-encounter-hud", BuildAmbientHudSnapshot, HudTickIntervalMs);
                RefreshHudZones();

                hudTickListenerId = sapi.Event.RegisterGameTickListener(OnHudTick, HudTickIntervalMs);
                // GetDefeatHandler ensures the handler exists before the subscription. Every
                // subscription made here is removed again in DisposeAmbientHud.
                var defeat = GetDefeatHandler();
                if (defeat != null) defeat.OnBossDefeated += OnBossDefeatedForHud;
                spawnLifecycle.OnBossSpawned += OnBossSpawnedForHud;
                spawnLifecycle.OnBossDespawned += OnBossDespawnedForHud;
                // Player deaths from any location arrive here; OnPlayerDeath filters them by fight
                // state and HUD range.
                playerDeathSub = QuestEvents.Subscribe<Events.PlayerDeathEvent>("player.death", OnPlayerDeath);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Hud] Initialize failed for '{0}': {1}", EncounterId, ex);
            }
        }

        private void DisposeAmbientHud()
        {
            // Split into two try blocks so a failed unsubscribe still lets zones and the sync
            // object be released. hudSync is nulled in every case, so RegisterMode or Start can
            // build the HUD again.
            try
            {
                if (sapi != null && hudTickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(hudTickListenerId);
                    hudTickListenerId = 0;
                }
                if (spawnLifecycle != null)
                {
                    spawnLifecycle.OnBossSpawned -= OnBossSpawnedForHud;
                    spawnLifecycle.OnBossDespawned -= OnBossDespawnedForHud;
                }
                if (defeatHandler != null)
                {
                    defeatHandler.OnBossDefeated -= OnBossDefeatedForHud;
                }
                playerDeathSub?.Dispose();
                playerDeathSub = null;
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Hud] Dispose unsubscribe failed for '{0}': {1}", EncounterId, ex);
            }

            try
            {
                // Every registered zone is removed from the shared tracker, so no stale zones from
                // this encounter remain.
                foreach (var zid in _hudZoneIds)
                    PlayerZoneTracker.Unregister(zid);
                _hudZoneIds.Clear();
                _hudPoints.Clear();
                _fightBrokenTags.Clear();

                hudSync?.Dispose();
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Hud] Dispose failed for '{0}': {1}", EncounterId, ex);
            }
            hudSync = null;
        }

        // ---- Hud tick ----

        private void OnHudTick(float dt)
        {
            // Passes world time in milliseconds to the HUD tick logic.
            TickAmbientHud(sapi.World.ElapsedMilliseconds);
        }

        /// <summary>
        /// Does nothing once the HUD is disposed. Otherwise it refreshes the zones, computes the
        /// in-range set fresh, marks players dirty when due and hands the set to the sync object.
        /// </summary>
        private void TickAmbientHud(long nowMs)
        {
            if (hudSync == null) return;

            // Use a fresh in-range set: ProcessUpdates iterates known + inRange and
            // SENDS, so a cached set could omit a player who just entered a zone.
            RefreshHudZones();
            var inRange = GetPlayersInHudRange(fresh: true);

            // Only mark dirty when there's something to report
            if (bossSpawnedForHud || IsSpawnAnimationPlaying || (nowMs - _lastIdleHudMarkMs) >= IdleHudRefreshMs)
            {
                // During a fight or spawn animation every player in range is marked dirty on every
                // tick. When idle this happens at most every 5 s, so idle encounters still refresh
                // their silent snapshot.
                _lastIdleHudMarkMs = nowMs;
                foreach (var uid in inRange) hudSync.MarkDirty(uid);
            }

            hudSync.ProcessUpdates(nowMs, inRange);
        }

        // ---- Boss lifecycle (snapshot coupling) ----

        private void OnBossSpawnedForHud(string bossKey, Entity entity, Systems.BossLifecycle.IBossSpawnConfig cfg)
        {
            // Ignores bosses that are not in this encounter's config. It resets every per-fight
            // counter and cache so the new fight starts empty, then pushes an update to nearby
            // players.
            var config = FindConfigBoss(bossKey);
            if (config == null) return;

            bossSpawnedForHud = true;
            fightStartMs = sapi.World.ElapsedMilliseconds;
            fightEndMs = 0;
            _hudBossKey = bossKey;
            _lastFightElapsedMin = 0;
            // Both clocks are captured. UTC seconds are compared with achievement unlock times,
            // and in-game hours with hit-tag timestamps.
            _fightStartUtcSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            _fightStartTotalHours = sapi.World.Calendar.TotalHours;

            playerDeaths.Clear();
            playerNameCache.Clear();
            playerDamageCache.Clear();
            _fightBrokenTags.Clear();

            MarkHudDirtyForAllInRange();
        }

        /// <summary>
        /// Ends the HUD fight for despawns of this encounter's bosses, but only while a fight is
        /// shown and only when the boss was not merely unloaded.
        /// </summary>
        private void OnBossDespawnedForHud(string bossKey, EntityDespawnData data)
        {
            var config = FindConfigBoss(bossKey);
            if (config == null) return;
            if (!bossSpawnedForHud) return; // guard against double calls
            // Chunk unloads keep the boss alive, so the fight continues.
            if (data != null && data.Reason == EnumDespawnReason.Unload) return;
            EndFightAndStartHold();
        }

        /// <summary>
        /// Ends the HUD fight on defeat with the dead entity, so its name can be cached before the
        /// entity is gone.
        /// </summary>
        private void OnBossDefeatedForHud(string bossKey, Entity entity, DamageSource source, double respawnAtTotalHours)
        {
            if (!bossSpawnedForHud) return; // guard against double calls
            EndFightAndStartHold(entity);
        }

        /// <summary>
        /// Stores the boss name for display after the fight and moves the HUD into the post-fight
        /// hold.
        /// </summary>
        private void EndFightAndStartHold(Entity deadBoss = null)
        {
            // Cache a clean, null-safe boss name so HUD can show it after the fight ends.
            if (deadBoss != null)
                lastBossName = Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossNameForHud(deadBoss);
            else
            {
                // Without a dead entity, the current tracked boss is used if it is still alive;
                // otherwise the last cached name stays.
                var e = GetCurrentBossEntity();
                if (e != null && e.Alive)
                    lastBossName = Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossNameForHud(e);
            }

            bossSpawnedForHud = false;
            // From here on, fightEndMs above 0 with bossSpawnedForHud false puts the HUD in the
            // post-fight hold, which shows Completed and a frozen duration.
            fightEndMs = sapi.World.ElapsedMilliseconds;
            MarkHudDirtyForAllInRange();
        }

        /// <summary>
        /// Counts only deaths during a live fight and within HUD range, which means anchor distance
        /// or the same land claim. The name from the event is cached so offline players still show
        /// correctly.
        /// </summary>
        private void OnPlayerDeath(Events.PlayerDeathEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid)) return;
            if (!bossSpawnedForHud) return;
            if (!IsPlayerInHudRange(ev.PlayerUid)) return;

            CachePlayerName(ev.PlayerUid, ev.PlayerName);
            // Increments the per-player count, starting at 1; a second death of the same player
            // gives 2.
            playerDeaths[ev.PlayerUid] = playerDeaths.TryGetValue(ev.PlayerUid, out int d) ? d + 1 : 1;

            MarkHudDirtyForAllInRange();
        }


        // ---- Snapshot builder ----

        private Systems.EncounterEngine.EncounterHudSnapshot BuildAmbientHudSnapshot(IServerPlayer player)
        {
            // All three values being zero means no fight since this orchestrator started or
            // relinked, so only the spawning or silent snapshot applies.
            if (!bossSpawnedForHud && fightEndMs == 0 && fightStartMs == 0)
            {
                // Hidden / silent states: either spawn animation is playing or no boss yet.
                return IsSpawnAnimationPlaying
                    ? BuildSpawningSnapshot(player)
                    : BuildNoBossSnapshot(player);
            }

            // After boss dies: check if challenge data exists before entering post-fight path
            if (!bossSpawnedForHud && fightEndMs > 0)
            {
                // After a fight, the full result is shown only when some mode has challenge data
                // for this player; otherwise the silent snapshot is sent instead.
                if (!TryGetBestChallengeData(player, out _))
                    return BuildNoBossSnapshot(player);
                // Challenge data exists — fall through to normal snapshot building below
            }

            var snapshot = new Systems.EncounterEngine.EncounterHudSnapshot
            {
                encounterId = EncounterId,
                passive = false
            };


            var boss = GetCurrentBossEntity();
            // Uses the cached in-range set, at most 300 ms old, because this builder runs once for
            // each player being sent to.
            var inRange = GetPlayersInHudRange();
            snapshot.status = (int)ResolveSnapshotStatus(boss);
            snapshot.bossWave = true;
            snapshot.bossHealthPercent = Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossHealthPercent(boss);
            // The name is refreshed from a live boss; otherwise it falls back to lastBossName,
            // which is also used when a boss entity gives no name.
            if (boss != null && boss.Alive) lastBossName = Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossNameForHud(boss);
            snapshot.bossName = (boss != null ? Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossNameForHud(boss) : null) ?? lastBossName;
            snapshot.elapsedMs = ComputeElapsedMs();
            snapshot.totalParticipants = inRange.Count;
            snapshot.aliveParticipants = CountAlivePlayers(inRange);
            // Player rows cover everyone seen in the fight as well as those in range, sorted by
            // damage.
            snapshot.playerEntries = BuildPlayerEntries(boss, inRange);

            // Challenge data can override status, elapsed time and boss name on the snapshot built
            // here.
            MergeChallengeData(snapshot, player);

            return snapshot;
        }


        private Systems.EncounterEngine.EncounterHudSnapshot BuildNoBossSnapshot(IServerPlayer player)
        {
            // A silent snapshot with the encounter's localization prefix, plus any challenge data
            // the modes provide.
            var snapshot = Systems.EncounterEngine.EncounterHudSnapshotBuilder.BuildSilentSnapshot(
                EncounterId, definition?.LocalizationPrefix);
            MergeChallengeData(snapshot, player);
            return snapshot;
        }

        private Systems.EncounterEngine.EncounterHudSnapshot BuildSpawningSnapshot(IServerPlayer player)
        {
            string prefix = definition?.LocalizationPrefix;
            // The instance key is the text after the last ":" of the encounter id; for example,
            // "mod:crypt" gives "crypt".
            string instanceKey = string.IsNullOrWhiteSpace(EncounterId)
                ? null
                : EncounterId.Split(':').LastOrDefault();
            string genericKey = !string.IsNullOrWhiteSpace(prefix)
                ? prefix + ":encounter-hud-preparing"
                : null;
            string genericFallback = !string.IsNullOrWhiteSpace(prefix)
                ? prefix + "-hud-preparing"
                : null;
            string instanceKeyFull = !string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(instanceKey)
                ? prefix + ":encounter-" + instanceKey + "-hud-preparing"
                : null;
            string instanceFallback = !string.IsNullOrWhiteSpace(prefix) && !string.IsNullOrWhiteSpace(instanceKey)
                ? prefix + "-" + instanceKey + "-hud-preparing"
                : null;
            // Candidates are tried from most to least specific. With prefix "p" and instance
            // "crypt" the order is "p:encounter-crypt-hud-preparing", "p-crypt-hud-preparing",
            // "p:encounter-hud-preparing", then "p-hud-preparing". The result is passed with a
            // fixed fallback key.
            string resolvedStatusTextKey = ResolveFirstTextKey(
                instanceKeyFull,
                instanceFallback,
                genericKey,
                genericFallback);
            var snapshot = Systems.EncounterEngine.EncounterHudSnapshotBuilder.BuildSilentSnapshot(
                EncounterId, prefix,
                textKey: resolvedStatusTextKey,
                fallbackKey: "brinevan:encounter-hud-preparing");
            MergeChallengeData(snapshot, player);
            return snapshot;
        }

        /// <summary>
        /// Returns the first key that has a translation. A key counts as translated when lookup
        /// gives non-blank text that differs from the key, ignoring case. The key is returned, not
        /// the text.
        /// </summary>
        private static string ResolveFirstTextKey(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                var resolved = LocalizationUtils.GetSafe(key);
                if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(resolved, key, StringComparison.OrdinalIgnoreCase))
                    return key;
            }
            return null;
        }

        private bool TryGetBestChallengeData(
            IServerPlayer player,
            out Systems.EncounterEngine.EncounterHudSnapshot bestData)
        {
            bestData = null;
            if (player == null) return false;

            foreach (var mode in registeredModes)
            {
                // Only modes that have challenges are asked; an exception from one mode is logged
                // and that mode is skipped.
                if (mode?.HasChallenges != true) continue;
                try
                {
                    var data = mode.GetChallengeHudData(player);
                    if (data == null) continue;
                    // Only a strictly higher priority replaces the current best, so on a tie the
                    // earlier-registered mode wins.
                    if (bestData == null || ChallengeDataPriority(data) > ChallengeDataPriority(bestData))
                        bestData = data;
                }
                catch (Exception ex)
                {
                    QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Hud] GetChallengeHudData failed for encounterId='{0}' playerUid='{1}': {2}", EncounterId, player.PlayerUID, ex);
                }
            }
            return bestData != null;
        }

        /// <summary>
        /// Having challenges outweighs any status: 100, plus 40, 30, 20 or 10 for Active,
        /// Completed, Preparing or Cooldown. A Preparing snapshot with challenges scores 120 and
        /// beats an Active one without challenges, which scores 40.
        /// </summary>
        private static int ChallengeDataPriority(Systems.EncounterEngine.EncounterHudSnapshot data)
        {
            if (data == null) return -1;
            int score = 0;
            if (data.challenges != null && data.challenges.Count > 0) score += 100;
            score += (Systems.EncounterEngine.EncounterStatus)data.status switch
            {
                Systems.EncounterEngine.EncounterStatus.Active => 40,
                Systems.EncounterEngine.EncounterStatus.Completed => 30,
                Systems.EncounterEngine.EncounterStatus.Preparing => 20,
                Systems.EncounterEngine.EncounterStatus.Cooldown => 10,
                _ => 0
            };
            return score;
        }

        /// <summary>
        /// Active while a fight is shown, Completed during the post-fight hold, otherwise Idle; the
        /// boss argument does not affect the result.
        /// </summary>
        private Systems.EncounterEngine.EncounterStatus ResolveSnapshotStatus(Entity boss)
        {
            if (bossSpawnedForHud)
                return Systems.EncounterEngine.EncounterStatus.Active;

            // Inter-fight-hold: keep showing "Completed" with frozen elapsed time
            if (fightEndMs > 0)
                return Systems.EncounterEngine.EncounterStatus.Completed;

            return Systems.EncounterEngine.EncounterStatus.Idle;
        }

        // ---- Challenge snapshot coupling ----

        private void MergeChallengeData(
            Systems.EncounterEngine.EncounterHudSnapshot snapshot,
            IServerPlayer player)
        {
            if (snapshot == null || player == null) return;

            try
            {
                if (TryGetBestChallengeData(player, out var challengeData))
                {
                    // Challenge fields are copied in full, replacing values already on the
                    // snapshot, including nulls.
                    snapshot.challenges = challengeData.challenges;
                    snapshot.modifierName = challengeData.modifierName;
                    snapshot.difficultyId = challengeData.difficultyId;
                    snapshot.speedkillLimitMs = challengeData.speedkillLimitMs;
                    snapshot.timeLimitMs = challengeData.timeLimitMs;
                    snapshot.cooldownRemainingMs = challengeData.cooldownRemainingMs;

                    // Don't downgrade a completed snapshot unless the challenge data is also completed
                    var currentStatus = (Systems.EncounterEngine.EncounterStatus)snapshot.status;
                    // Status comes from challenge data unless that data is Idle, and a Completed
                    // snapshot is overwritten only by Completed data. Snapshot Completed with data
                    // Active stays Completed; snapshot Active with data Cooldown becomes Cooldown.
                    if (challengeData.status != (int)Systems.EncounterEngine.EncounterStatus.Idle
                        && (currentStatus != Systems.EncounterEngine.EncounterStatus.Completed
                            || challengeData.status == (int)Systems.EncounterEngine.EncounterStatus.Completed))
                        snapshot.status = challengeData.status;

                    // A positive elapsed time from the mode replaces the orchestrator's own timer.
                    if (challengeData.elapsedMs > 0)
                        snapshot.elapsedMs = challengeData.elapsedMs;

                    // A blank challenge boss name keeps the snapshot's name, unless that name
                    // equals the localized "no quest" placeholder, in which case it is cleared.
                    if (!string.IsNullOrWhiteSpace(challengeData.bossName))
                        snapshot.bossName = challengeData.bossName;
                    else if (IsSilentBossName(snapshot.bossName, definition?.LocalizationPrefix))
                        snapshot.bossName = null;

                    // Health and the boss-wave flag are taken only when the mode reports
                    // something, so zero or false never hides the orchestrator's values.
                    if (challengeData.bossHealthPercent > 0f)
                        snapshot.bossHealthPercent = challengeData.bossHealthPercent;
                    if (challengeData.bossWave)
                        snapshot.bossWave = true;
                }
                else
                {
                    // No live challenge data: show static difficulty / modifier info from a mode with challenges
                    var staticMode = registeredModes.FirstOrDefault(m => m?.HasChallenges == true && m.IsPlayerInHudRange(player));
                    if (staticMode == null)
                        staticMode = registeredModes.FirstOrDefault(m => m?.HasChallenges ?? false);
                    if (staticMode != null)
                    {
                        var (difficultyId, modifierName) = staticMode.GetStaticHudData();
                        if (!string.IsNullOrWhiteSpace(difficultyId)) snapshot.difficultyId = difficultyId;
                        if (!string.IsNullOrWhiteSpace(modifierName)) snapshot.modifierName = modifierName;
                    }

                    // Achievement rows are added only when no challenge list has been filled.
                    if (snapshot.challenges == null || snapshot.challenges.Count == 0)
                        MergeAchievementChallenges(snapshot, player);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Hud] MergeChallengeData failed for encounterId='{0}' playerUid='{1}': {2}", EncounterId, player.PlayerUID, ex);
            }
        }

        // ---- Achievement snapshot coupling ----

        private void MergeAchievementChallenges(
            Systems.EncounterEngine.EncounterHudSnapshot snapshot,
            IServerPlayer player)
        {
            // Runs only for a player with an entity, and only during a fight or the post-fight
            // hold.
            if (snapshot == null || player?.Entity is not { } playerEntity) return;
            if (!bossSpawnedForHud && !(fightEndMs > 0)) return;

            // Uses the key of the fight that was spawned. Before any spawn it falls back to the
            // active boss, and that lookup may set the rotation's active key.
            var bossKey = _hudBossKey ?? GetActiveBoss()?.bossKey;
            if (string.IsNullOrWhiteSpace(bossKey)) return;

            // The achievement system is looked up once and cached. Without it, or with an empty
            // registry, no rows are built.
            if (_achievementSystem == null)
                _achievementSystem = sapi.ModLoader.GetModSystem<Achievements.AchievementSystem>(true);

            var registry = _achievementSystem?.AchievementRegistry;
            if (registry == null || registry.Count == 0) return;

            string uid = player.PlayerUID;
            if (string.IsNullOrWhiteSpace(uid)) return;

            // Each player gets a case-insensitive set of broken tags that lasts for the whole
            // fight.
            if (!_fightBrokenTags.TryGetValue(uid, out var broken))
            {
                broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _fightBrokenTags[uid] = broken;
            }

            var wa = playerEntity.WatchedAttributes;
            // Tags are read only while the fight is live; after it ends the broken set stays
            // frozen.
            if (bossSpawnedForHud && wa != null)
            {
                if (HasFreshTag(wa, "brinevan:ossuary:explosion-hit", "brinevan:ossuary:explosion-hit-at")) broken.Add("explosion-hit");
                if (HasFreshTag(wa, "brinevan:ossuary:bite-hit", "brinevan:ossuary:bite-hit-at")) broken.Add("bite-hit");
                if (HasFreshTag(wa, "brinevan:ossuary:illusion-hit", "brinevan:ossuary:illusion-hit-at")) broken.Add("illusion-hit");
            }

            double elapsedMin = FightElapsedMinutes();

            var entries = new List<Systems.EncounterEngine.ChallengeEntry>();
            foreach (var def in registry.Values)
            {
                // Secret and solo-only achievements are never listed.
                if (def == null || def.secret) continue;
                if (def.requireSolo) continue;

                // Only achievements with fail conditions whose trigger code matches this fight's boss.
                bool hasFailConditions = (def.requireNoTags?.Count ?? 0) > 0
                                      || def.requireMaxFightMinutes > 0;
                // Only achievements with a fail condition are listed, either forbidden tags or a
                // time limit, and only when their trigger code names this boss or "*".
                if (!hasFailConditions) continue;
                bool triggerMatch = AchievementTriggerMatches(def.triggerCode, bossKey);
                if (!triggerMatch) continue;

                // Check if unlocked but from a previous fight (stale)
                bool isUnlocked = _achievementSystem.IsUnlocked(player, def.id);
                // An unlock counts for this fight only if its time is at or after the fight's
                // start. Older unlocks are hidden entirely instead of shown as Passed, and without
                // a recorded start every unlock is treated as old.
                bool isCurrentlyEarned = isUnlocked
                    && _fightStartUtcSec > 0
                    && _achievementSystem.GetUnlockedAt(player, def.id) >= _fightStartUtcSec;
                if (isUnlocked && !isCurrentlyEarned) continue; // skip stale

                bool failed = false;
                string failReason = null;
                // The first broken tag, in requireNoTags order, names the failure. The time limit
                // is checked only if no tag failed.
                if (def.requireNoTags != null)
                {
                    foreach (var tag in def.requireNoTags)
                    {
                        if (broken.Contains(tag))
                        {
                            failed = true;
                            failReason = "brinevan:ach-fail-" + tag;
                            break;
                        }
                    }
                }
                if (!failed && def.requireMaxFightMinutes > 0 && elapsedMin > def.requireMaxFightMinutes)
                {
                    failed = true;
                    failReason = "brinevan:ach-fail-time";
                }

                Systems.Combat.ChallengeStatus status;
                // Passed takes precedence over Failed. An achievement that is neither is listed as
                // OnTrack only during a live fight and left out during the post-fight hold.
                if (isCurrentlyEarned) status = Systems.Combat.ChallengeStatus.Passed;
                else if (failed) status = Systems.Combat.ChallengeStatus.Failed;
                else
                {
                    if (!bossSpawnedForHud) continue;
                    status = Systems.Combat.ChallengeStatus.OnTrack;
                }

                var entry = new Systems.EncounterEngine.ChallengeEntry
                {
                    Key = def.id,
                    DisplayName = def.title,
                    Status = status
                };
                if (failed && failReason != null)
                    entry.FailureReason = failReason;
                // For timed challenges AbilityCode carries the remaining time budget.
                if (def.requireMaxFightMinutes > 0)
                {
                    // Remaining time is rounded up to whole seconds and never goes below zero.
                    // With a 10-minute limit and 7.25 minutes elapsed, 165 s remain, shown as
                    // "2:45".
                    int remainingSec = Math.Max(0, (int)Math.Ceiling((def.requireMaxFightMinutes - elapsedMin) * 60.0));
                    entry.AbilityCode = $"{remainingSec / 60}:{remainingSec % 60:D2}"; // m:ss left
                }
                entries.Add(entry);
            }

            // An empty list leaves any existing challenges untouched.
            if (entries.Count > 0)
                snapshot.challenges = entries;
        }

        /// <summary>
        /// The trigger code is a comma-separated list, and "*" matches any boss. For example,
        /// "wolf, bear" matches boss key "BEAR" once each token is trimmed and compared without
        /// regard to case.
        /// </summary>
        private static bool AchievementTriggerMatches(string triggerCode, string bossKey)
        {
            if (string.IsNullOrWhiteSpace(triggerCode) || string.IsNullOrWhiteSpace(bossKey)) return false;
            foreach (var t in triggerCode.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var token = t.Trim();
                if (token == "*" || string.Equals(token, bossKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when a fight tag was set *during the current fight*: the tag must be set and
        /// its timestamp must not predate the fight start, so a tag left over from a past fight
        /// doesn't break the challenge again.
        /// </summary>
        private bool HasFreshTag(ITreeAttribute wa, string tagKey, string atKey) =>
            wa.GetBool(tagKey, false)
            && (_fightStartTotalHours <= 0 || wa.GetDouble(atKey, 0) >= _fightStartTotalHours);

        /// <summary>
        /// Elapsed fight time in minutes (in-game hours times two), clamped to zero. Anchored on
        /// the first boss damage time when set, otherwise on the boss spawn time. Caches the last
        /// known value (<c>_lastFightElapsedMin</c>) for use after death/despawn.
        /// </summary>
        private double FightElapsedMinutes()
        {
            // During the post-fight hold the last value is returned frozen.
            if (!bossSpawnedForHud && fightEndMs > 0) return _lastFightElapsedMin;

            var boss = GetCurrentBossEntity();
            var wa = boss?.WatchedAttributes;
            if (wa == null) return _lastFightElapsedMin;

            double nowTotalHours = sapi.World.Calendar.TotalHours;
            double firstBossDamage = wa.GetDouble("brinevan:bosshunt:firstBossDamageTotalHours", 0);
            double spawnedAt = wa.GetDouble("brinevan:bossspawnedattotalhours", 0);
            // Two spawn-time attributes are read and the later one is used.
            double bossSpawnedAt = wa.GetDouble("brinevan:boss:spawnedAtTotalHours", 0);
            if (bossSpawnedAt > spawnedAt) spawnedAt = bossSpawnedAt;
            // Prefer the first-damage time; fall back to the spawn time.
            double anchor = firstBossDamage > 0 ? firstBossDamage : spawnedAt;
            if (anchor <= 0) return _lastFightElapsedMin;

            // For example, with now at 100.5 h and the anchor at 100.0 h the result is 0.5 × 2 =
            // 1.0 minute. A negative difference becomes 0.
            _lastFightElapsedMin = Math.Max(0.0, (nowTotalHours - anchor) * 2.0);
            return _lastFightElapsedMin;
        }

        // ---- Helpers ----

        private static bool IsSilentBossName(string name, string localizationPrefix)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The name is compared with two localized placeholders: "<prefix>-hud-no-quest" and
            // the generic key. A placeholder whose lookup just returns the key is never matched,
            // and a null prefix gives "-hud-no-quest".
            string modPrefix = localizationPrefix ?? "";
            string key1 = modPrefix + "-hud-no-quest";
            var tryExact = LocalizationUtils.GetSafe(key1);
            if (!string.IsNullOrWhiteSpace(tryExact) && tryExact != key1 && name == tryExact)
                return true;
            string key2 = "brinevan:encounter-hud-no-quest";
            var tryGeneric = LocalizationUtils.GetSafe(key2);
            if (!string.IsNullOrWhiteSpace(tryGeneric) && tryGeneric != key2 && name == tryGeneric)
                return true;
            return false;
        }

        /// <summary>
        /// Live time during a fight, otherwise the frozen duration. For example, start 10000 and
        /// end 70000 give 60000 ms. When the end is not after the start the result is 0.
        /// </summary>
        private long ComputeElapsedMs()
        {
            // During active fight: return LIVE elapsed time
            if (bossSpawnedForHud)
                return sapi.World.ElapsedMilliseconds - fightStartMs;

            // After the fight: return the frozen total fight duration
            return fightEndMs > fightStartMs ? fightEndMs - fightStartMs : 0;
        }

        /// <summary>
        /// The active boss counts only if its tracked entity is alive. Non-summon modes then return
        /// null, and summon modes fall back to any live tracked boss.
        /// </summary>
        private Entity GetCurrentBossEntity()
        {
            var active = GetActiveBoss();
            if (active != null)
            {
                var trackedEntity = entityTracker?.GetTrackedEntity(active.bossKey);
                if (trackedEntity != null && trackedEntity.Alive) return trackedEntity;
            }

            // Banner-summon encounters: config bosses are 'active: false' by design —
            // boss entities are spawned on demand by quest beacons. Fall back to any
            // tracked alive boss so the HUD bar still reflects the player's actual fight
            // target. Non-summon modes keep the strict active-only behaviour.
            if (!spawnStrategy.IsSummonMode) return null;
            return FindAliveTrackedBoss();
        }

        /// <summary>
        /// Returns the first alive tracked boss in config order, or null.
        /// </summary>
        private Entity FindAliveTrackedBoss()
        {
            if (modeConfig?.bosses == null || entityTracker == null) return null;
            foreach (var (_, entity) in GetAliveTrackedBosses())
                if (entity != null) return entity;
            return null;
        }

        private List<Systems.EncounterEngine.EncounterHudPlayerEntry> BuildPlayerEntries(
            Entity boss,
            HashSet<string> inRangeUids)
        {
            // Rows come from the union of everyone seen in this fight (names, deaths, cached
            // damage), players now in range and uids on the boss's attackers list. The set ignores
            // case, so no uid appears twice.
            var allUids = new HashSet<string>(playerNameCache.Keys, StringComparer.OrdinalIgnoreCase);
            allUids.UnionWith(playerDeaths.Keys);
            allUids.UnionWith(playerDamageCache.Keys);

            // Include players currently in HUD range so newly arriving players appear immediately.
            if (inRangeUids != null) allUids.UnionWith(inRangeUids);
            // Include boss attackers — players who damaged the boss but are outside
            // HUD range or disconnected (name may not be cached on server restart)
            if (boss?.WatchedAttributes != null)
            {
                var attackers = boss.WatchedAttributes.GetStringArray("brinevan:bosscombat:attackers", Array.Empty<string>());
                if (attackers != null)
                {
                    foreach (var uid in attackers)
                    {
                        if (!string.IsNullOrWhiteSpace(uid)) allUids.Add(uid);
                    }
                }
            }

            var entries = new List<Systems.EncounterEngine.EncounterHudPlayerEntry>(allUids.Count);

            foreach (var uid in allUids)
            {
                // Fills the name cache before the row is built; CreatePlayerEntry then reads the
                // same cache.
                ResolvePlayerName(uid);
                entries.Add(CreatePlayerEntry(uid, boss));
            }

            // Sorted by damage, highest first; for example, 50, 200 and 120 become 200, 120, 50.
            entries.Sort((a, b) => b.damageDealt.CompareTo(a.damageDealt));

            return entries;
        }

        /// <summary>
        /// Builds one HUD row from the death count, damage, cached name and live status.
        /// </summary>
        private Systems.EncounterEngine.EncounterHudPlayerEntry CreatePlayerEntry(string uid, Entity boss)
        {
            playerDeaths.TryGetValue(uid, out int deaths);

            // Live damage from the boss is cached whenever it is positive. Once the boss entity is
            // gone the cached value is shown, so the table survives despawn; with a live boss a
            // zero reading stays zero.
            float damage = ReadBossDamage(boss, uid);
            if (damage > 0)
                playerDamageCache[uid] = damage;
            else if (boss == null && playerDamageCache.TryGetValue(uid, out float cached))
                damage = cached;

            return new Systems.EncounterEngine.EncounterHudPlayerEntry
            {
                name = ResolvePlayerName(uid),
                damageDealt = damage,
                deaths = deaths,
                isAlive = IsPlayerAlive(uid)
            };
        }

        private bool IsPlayerAlive(string uid)
        {
            // Offline players and players without an entity count as not alive.
            var player = string.IsNullOrWhiteSpace(uid) ? null : QuestOnlinePlayers.GetByUid(uid);
            return player?.Entity?.Alive == true;  // null-safe comparison
        }

        private float ReadBossDamage(Entity boss, string uid)
        {
            if (boss == null || boss.WatchedAttributes == null || string.IsNullOrWhiteSpace(uid)) return 0f;
            // Damage is stored per uid as a double in a tree attribute on the boss and narrowed to
            // float here.
            var damageTree = boss.WatchedAttributes.GetTreeAttribute("brinevan:bosscombat:damageByPlayer");
            if (damageTree == null) return 0f;
            return (float)damageTree.GetDouble(uid, 0);
        }

        /// <summary>
        /// Falls back to the uid itself when the player is offline. That fallback is cached, so the
        /// uid keeps showing until CachePlayerName supplies a real name or the next spawn clears
        /// the cache.
        /// </summary>
        private string ResolvePlayerName(string uid)
        {
            if (playerNameCache.TryGetValue(uid, out var cached) && !string.IsNullOrWhiteSpace(cached))
                return cached;

            var player = QuestOnlinePlayers.GetByUid(uid);
            string resolved = player?.PlayerName;
            if (string.IsNullOrWhiteSpace(resolved))
                resolved = uid;

            playerNameCache[uid] = resolved;
            return resolved;
        }

        /// <summary>
        /// Blank names are never stored, so they cannot overwrite a good cached name.
        /// </summary>
        private void CachePlayerName(string uid, string name)
        {
            if (!string.IsNullOrWhiteSpace(uid) && !string.IsNullOrWhiteSpace(name))
                playerNameCache[uid] = name;
        }

        // ---- In-range determination ----
        // Check player entity position directly against anchor point positions (config-driven).
        // Avoids boss entity position entirely.

        private bool IsPlayerInHudRange(string uid)
        {
            var player = QuestOnlinePlayers.GetByUid(uid);
            if (player?.Entity?.Pos == null) return false;

            // Squared distances avoid a square root; a range of 120 is compared against 14400.
            float range = GetHudRange();
            double rangeSq = range * range;
            var points = anchorStore.GetOrderedPoints(EncounterId);
            foreach (var point in points)
            {
                // A player in another dimension never matches an anchor, whatever the coordinates.
                if (point == null || point.Dimension != player.Entity.Pos.Dimension) continue;
                var blockPos = new BlockPos(point.X, point.Y, point.Z, point.Dimension);
                var center = point.GetSpawnPosition();
                // Anchors inside a land claim use claim membership instead of distance. A player
                // in the same claim is in range at any distance, and one outside it is not in
                // range for that anchor even when close.
                if (Systems.EncounterEngine.EncounterHudSnapshotBuilder.HasLandClaim(sapi.World, blockPos))
                {
                    if (Systems.EncounterEngine.EncounterHudSnapshotBuilder.IsPlayerInSameLandClaim(player, sapi.World, blockPos))
                        return true;
                    continue;
                }
                double dx = player.Entity.Pos.X - center.X;
                double dy = player.Entity.Pos.Y - center.Y;
                double dz = player.Entity.Pos.Z - center.Z;
                if (dx * dx + dy * dy + dz * dz <= rangeSq)
                    return true;
            }
            return false;
        }

        private float GetHudRange()
        {
            // A positive activationRange wins; otherwise 120 is used.
            return (modeConfig?.activationRange > 0) ? modeConfig.activationRange : 120f;
        }

        // ---- Zone management ----

        private void RefreshHudZones()
        {
            if (anchorStore == null) return;

            var points = anchorStore.GetOrderedPoints(EncounterId);
            if (points == null) points = new List<Systems.EncounterEngine.AmbientAnchorPoint>();

            float range = GetHudRange();

            // Zones are rebuilt only when the point count, a spawn position, a dimension or the
            // range differs from what is registered, so an unchanged layout costs one comparison
            // pass per tick.
            bool changed = points.Count != _hudPoints.Count;
            if (!changed)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    var cur = _hudPoints[i];
                    // A null point or a null spawn position counts as a change and forces a full
                    // rebuild.
                    if (p == null) { changed = true; break; }
                    var spawnPos = p.GetSpawnPosition();
                    if (spawnPos == null) { changed = true; break; }
                    if (spawnPos.X != cur.Item1 || spawnPos.Y != cur.Item2 || spawnPos.Z != cur.Item3 ||
                        p.Dimension != cur.Item4 || range != cur.Item5)
                    { changed = true; break; }
                }
            }

            if (!changed) return;

            // The rebuild unregisters every old zone before registering new ones, so no zones from
            // the old layout remain.
            foreach (var zid in _hudZoneIds) PlayerZoneTracker.Unregister(zid);
            _hudZoneIds.Clear();
            _hudPoints.Clear();

            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                if (point == null) continue;
                var center = point.GetSpawnPosition();
                if (center == null) continue;

                // Zone ids combine the encounter id and the point index, so the points of one
                // encounter register as "...-0", "...-1" and so on.
                string zoneId = $"brinevan-ambient-hud-{EncounterId}-{i}";
                PlayerZoneTracker.Register(zoneId, new SphereZoneShape { Center = center, Dimension = point.Dimension, Radius = range });
                _hudZoneIds.Add(zoneId);
                _hudPoints.Add((center.X, center.Y, center.Z, point.Dimension, range));
            }
        }

        private HashSet<string> GetPlayersInHudRange(bool fresh = false)
        {
            long now = sapi.World.ElapsedMilliseconds;
            // The cached set is reused for 300 ms unless fresh is requested. Callers receive the
            // cached set itself, not a copy.
            if (!fresh && _hudInRangeCache != null && (now - _hudInRangeCacheMs) < HudInRangeCacheTtlMs)
                return _hudInRangeCache;

            var result = ComputePlayersInHudRange();
            _hudInRangeCache = result;
            _hudInRangeCacheMs = now;
            return result;
        }

        private HashSet<string> ComputePlayersInHudRange()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Zone membership is a coarse filter. Each candidate is checked again with
            // IsPlayerInHudRange, which also applies the land-claim rule, and only clients in the
            // Playing state count. Players in overlapping zones appear once in the set.
            foreach (var zid in _hudZoneIds)
            {
                var players = PlayerZoneTracker.GetPlayersInZone(zid);
                for (int i = 0; i < players.Count; i++)
                {
                    var player = players[i];
                    if (player == null) continue;
                    if (player.ConnectionState != EnumClientState.Playing) continue;
                    if (player?.Entity?.Pos == null) continue;
                    if (IsPlayerInHudRange(player.PlayerUID)) result.Add(player.PlayerUID);
                }
            }

            return result;
        }

        private int CountAlivePlayers(HashSet<string> uids)
        {
            // Counts uids whose player is online with a living entity; offline uids count as not
            // alive.
            int count = 0;
            foreach (var uid in uids)
            {
                var player = QuestOnlinePlayers.GetByUid(uid);
                if (player?.Entity != null && player.Entity.Alive) count++;
            }
            return count;
        }

        private void MarkHudDirtyForAllInRange()
        {
            if (hudSync == null) return;

            // A fresh in-range set is used so that players who just arrived are marked as well.
            var inRange = GetPlayersInHudRange(fresh: true);
            foreach (var uid in inRange) hudSync.MarkDirty(uid);
        }

        // ---- Safe external invalidation ----
        /// <summary>
        /// Public entrypoint for external patches to signal HUD data changes.
        /// </summary>
        public void MarkHudDirtyForPlayer(string playerUid)
        {
            // Does nothing when no HUD exists or the uid is blank.
            if (hudSync == null || string.IsNullOrWhiteSpace(playerUid)) return;
            hudSync.MarkDirty(playerUid);
        }

        private void TryProcessRelocation(Systems.EncounterEngine.AmbientSpawnAdapter adapter, double nowHours)
        {
            if (adapter == null) return;
            // Relocation needs a positive interval and at least two points.
            if (adapter.RelocateIntervalHours <= 0) return;
            if (adapter.SpawnPointCount <= 1) return;

            // The first eligible tick only schedules. For example, at now 500 h with a 12 h
            // interval the first relocation falls at 512 h.
            if (nextRelocateAtTotalHours <= 0)
            {
                nextRelocateAtTotalHours = nowHours + adapter.RelocateIntervalHours;
                return;
            }

            if (nowHours < nextRelocateAtTotalHours) return;

            // Check safety: not recently damaged, not in combat, not rebirthing
            if (!IsSafeToRelocate(adapter, nowHours))
            {
                // Postpone: reset relocate timer
                nextRelocateAtTotalHours = nowHours + adapter.NoRelocateAfterDamageHours;
                return;
            }

            PerformRelocation(adapter);
            // After a relocation the next one is a full interval away.
            nextRelocateAtTotalHours = nowHours + adapter.RelocateIntervalHours;
        }

        private bool IsSafeToRelocate(Systems.EncounterEngine.AmbientSpawnAdapter adapter, double nowHours)
        {
            if (adapter == null) return false;

            // Combat state — check via lifecycle state machine
            var stateMachine = spawnLifecycle.GetStateMachine(adapter.BossKey);
            if (stateMachine == null) return true; // No state machine = safe

            // Rebirthing or InCombat blocks relocation.
            if (stateMachine.CurrentState == Systems.BossLifecycle.BossCombatState.Rebirthing) return false;
            if (stateMachine.CurrentState == Systems.BossLifecycle.BossCombatState.InCombat) return false;

            // NoRelocateAfterDamageHours — use state machine's LastDamageTimeHours
            double lastDamage = stateMachine.LastDamageTimeHours;
            if (lastDamage > 0)
            {
                // Recent damage also blocks it. With last damage at 99.8 h, now at 100.0 h and a
                // 0.5 h window, 0.2 is below 0.5, so it is not yet allowed.
                double sinceDamage = nowHours - lastDamage;
                if (sinceDamage < adapter.NoRelocateAfterDamageHours) return false;
            }

            return true;
        }

        private void PerformRelocation(Systems.EncounterEngine.AmbientSpawnAdapter adapter)
        {
            if (adapter == null) return;

            // Despawn current boss with the Removed reason so this stays an expected
            // orchestrator-controlled despawn — NOT a chunk unload.
            var currentEntity = entityTracker?.GetTrackedEntity(adapter.BossKey);
            if (currentEntity != null && currentEntity.Alive)
            {
                spawnLifecycle.DespawnBoss(adapter.BossKey, new EntityDespawnData
                {
                    Reason = EnumDespawnReason.Removed
                });
            }

            // Moves to the next point and wraps around; with 3 points, index 2 becomes 0.
            currentPointIndex = (currentPointIndex + 1) % adapter.SpawnPointCount;
            // The respawn below goes straight through SpawnActiveBoss, without the spawn animation
            // or a nearby-player check; BossSpawnGuard still applies.
            isSpawned = false;

            // Respawn at new point
            SpawnActiveBoss();
        }

        // ---- Rotation event handlers ----

        private void OnRotationAdvanced(Systems.BossLifecycle.RotationEntry previous, Systems.BossLifecycle.RotationEntry current)
        {
            if (modeConfig == null) return;

            // Only the first key of the old and new active lists feeds the quest ids and the
            // broadcast; every key is used for deactivation and activation below.
            var activeKeys = rotationSystem.GetActiveKeys();

            // Resolve quest IDs for HUD integration
            string previousQuestId = null;
            string nextQuestId = null;

            string firstPrevious = lastActiveKeys.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstPrevious))
            {
                var prevBoss = modeConfig.bosses.Find(b => string.Equals(b?.bossKey, firstPrevious, StringComparison.OrdinalIgnoreCase));
                previousQuestId = prevBoss?.questId;
            }

            string firstCurrent = activeKeys.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstCurrent))
            {
                var nextBoss = modeConfig.bosses.Find(b => string.Equals(b?.bossKey, firstCurrent, StringComparison.OrdinalIgnoreCase));
                nextQuestId = nextBoss?.questId;
            }

            // Order: quest events are published, then the broadcast is sent, then stale quests are
            // reset for online players.
            HandleQuestRotation(previousQuestId, nextQuestId);
            BroadcastRotation(firstPrevious, firstCurrent);
            ResetStaleQuestsForOnlinePlayers();

            // Summon mode leaves outgoing bosses spawned and active; its modes are told about the
            // rotation at the end instead.
            if (!spawnStrategy.IsSummonMode)
            {
                // Deactivate outgoing bosses
                foreach (var outgoingKey in lastActiveKeys)
                {
                    // A key that is still active is left alone. Only keys that actually dropped
                    // out are deactivated and despawned, with a failed despawn logged.
                    if (activeKeys.Contains(outgoingKey, StringComparer.OrdinalIgnoreCase)) continue;
                    entityTracker.SetActive(outgoingKey, false);

                    try
                    {
                        spawnLifecycle.DespawnBoss(outgoingKey, new EntityDespawnData
                        {
                            Reason = EnumDespawnReason.Removed
                        });
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Failed to despawn rotated-out boss '{0}': {1}", outgoingKey, ex);
                    }
                }
            }

            // Activate all current bosses
            foreach (var newKey in activeKeys)
            {
                // Every current key is marked active, including keys that were already active.
                entityTracker.SetActive(newKey, true);
            }

            lastActiveKeys = new List<string>(activeKeys);
            // Spawn state is reset so the new boss can spawn at point 0 without waiting out the
            // previous boss's cooldown; a running spawn animation is cancelled.
            isSpawned = false;
            deadUntilTotalHours = 0;
            currentPointIndex = 0;
            CancelSpawnAnimation();

            // Single-banner rotation: when the iteration alternates, the orphan banner —
            // still parked on its old anchor/dim — must be freed and re-spawned at the new
            // anchor. Modes own the banner reference; orchestrator owns rotation.
            if (spawnStrategy.IsSummonMode)
            {
                foreach (var mode in registeredModes)
                {
                    // Each mode's exception is caught, so every mode is still notified.
                    try { mode?.NotifyRotationAdvanced(); }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] NotifyRotationAdvanced failed for encounter '{0}': {1}", EncounterId, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Quest ids are sent in the BossKey field of BossEvent; a blank id publishes nothing.
        /// </summary>
        private void HandleQuestRotation(string previousQuestId, string nextQuestId)
        {
            if (!string.IsNullOrWhiteSpace(previousQuestId))
            {
                QuestEvents.Publish("ambient.rotation.previous", new Events.BossEvent
                {
                    BossKey = previousQuestId
                });
            }

            if (!string.IsNullOrWhiteSpace(nextQuestId))
            {
                QuestEvents.Publish("ambient.rotation.next", new Events.BossEvent
                {
                    BossKey = nextQuestId
                });
            }
        }

        private void BroadcastRotation(string previousKey, string currentKey)
        {
            if (sapi == null) return;

            var def = definition;
            // Without a completion chat key nothing is broadcast at all, Discord included.
            string msgKey = def?.messages?.completionChatKey;
            if (string.IsNullOrWhiteSpace(msgKey)) return;

            try
            {
                // The Discord text is built in the server locale; each player gets the message
                // again in their own language through the per-player callback.
                var (modifierNameKey, activeModifierKey) = GetActiveTrialModifier();
                string modifierNameBase = string.IsNullOrWhiteSpace(modifierNameKey)
                    ? (activeModifierKey ?? "")
                    : LocalizationUtils.GetL(Lang.CurrentLocale, modifierNameKey, activeModifierKey ?? "") ?? activeModifierKey ?? "";
                string bossNameBase = ResolveBossName(Lang.CurrentLocale, currentKey);

                string discordMsg = BuildRotationDiscordMessage(def?.messages, bossNameBase, modifierNameBase);
                var kind = ResolveDiscordKind(def?.messages?.discordBroadcastKind);

                GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(sapi,
                    sp =>
                    {
                        string modifierName = string.IsNullOrWhiteSpace(modifierNameKey)
                            ? (activeModifierKey ?? "")
                            : LocalizationUtils.GetL(sp.LanguageCode, modifierNameKey, activeModifierKey ?? "") ?? activeModifierKey ?? "";
                        string bossName = ResolveBossName(sp.LanguageCode, currentKey);

                        string msg = BuildRotationChatMessage(sp.LanguageCode, msgKey, bossName, modifierName);
                        // Returning null skips that player, which happens when the message is
                        // blank or equals the key, meaning it is untranslated.
                        if (string.IsNullOrWhiteSpace(msg) || msg == msgKey)
                            return null;
                        return ChatFormatUtil.PrefixAlert(msg);
                    },
                    discordMsg,
                    EnumChatType.Notification,
                    kind,
                    new ChatNotifyScope("encounter-rotation").ForEncounter(EncounterId));
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.Rotation] Broadcast failed: {0}", ex);
            }
        }

        /// <summary>
        /// Returns the localization key for the active trial modifier.
        /// Checks any registered mode for an active modifier.
        /// </summary>
        private (string modifierNameKey, string activeModifierKey) GetActiveTrialModifier()
        {
            if (registeredModes == null) return (null, null);

            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                // The first mode with a non-blank modifier supplies both values, so the leader's
                // modifier takes priority.
                string raw = mode.GetRawModifierKey();
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string nameKey = mode.GetActiveModifierNameKey();
                return (nameKey, raw);
            }
            return (null, null);
        }

        /// <summary>
        /// Without a modifier, the "-nomod" variant is tried with only the boss name. If it is
        /// untranslated, the main key is used with the boss name and the modifier, which may be
        /// empty.
        /// </summary>
        private string BuildRotationDiscordMessage(Systems.EncounterEngine.EncounterMessages messages, string bossName, string modifierName)
        {
            if (string.IsNullOrWhiteSpace(messages?.completionDiscordKey)) return null;
            // Empty modifier → use the no-modifier Discord key
            if (string.IsNullOrWhiteSpace(modifierName))
            {
                string noModKey = messages.completionDiscordKey + "-nomod";
                string msg = LocalizationUtils.GetL(Lang.CurrentLocale, noModKey, bossName ?? "");
                if (!string.IsNullOrWhiteSpace(msg) && msg != noModKey)
                    return msg;
            }
            return LocalizationUtils.GetL(Lang.CurrentLocale, messages.completionDiscordKey, bossName ?? "", modifierName ?? "");
        }

        /// <summary>
        /// Without a modifier, the fallbacks are "key-nomod", then the key without a trailing
        /// "-modifier", then the key with an empty modifier. For example, "p:rot-modifier" tries
        /// "p:rot-modifier-nomod" and then "p:rot".
        /// </summary>
        private string BuildRotationChatMessage(string langCode, string msgKey, string bossName, string modifierName)
        {
            if (string.IsNullOrWhiteSpace(msgKey)) return null;
            // Prefer modifier-aware key when a modifier is active
            if (!string.IsNullOrWhiteSpace(modifierName))
                return LocalizationUtils.GetL(langCode, msgKey, bossName ?? "", modifierName);
            // No modifier — try "-nomod" variant first, then the key without "-modifier"
            string nomodKey = msgKey + "-nomod";
            string msg = LocalizationUtils.GetL(langCode, nomodKey, bossName ?? "");
            if (!string.IsNullOrWhiteSpace(msg) && msg != nomodKey)
                return msg;
            if (msgKey.EndsWith("-modifier", StringComparison.OrdinalIgnoreCase))
            {
                string baseKey = msgKey.Substring(0, msgKey.Length - "-modifier".Length);
                string altMsg = LocalizationUtils.GetL(langCode, baseKey, bossName ?? "");
                if (!string.IsNullOrWhiteSpace(altMsg) && altMsg != baseKey)
                    return altMsg;
            }
            // Final fallback: pass empty string for modifier slot
            return LocalizationUtils.GetL(langCode, msgKey, bossName ?? "", "");
        }

        /// <summary>
        /// Returns the localized name, otherwise the entity code, otherwise the key itself. A blank
        /// key is returned as it is.
        /// </summary>
        private string ResolveBossName(string langCode, string bossKey)
        {
            if (modeConfig == null || string.IsNullOrWhiteSpace(bossKey)) return bossKey;
            var boss = modeConfig.bosses?.Find(b => string.Equals(b?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
            if (boss == null) return bossKey;
            if (!string.IsNullOrWhiteSpace(boss.nameKey))
            {
                var resolved = LocalizationUtils.GetL(langCode, boss.nameKey);
                if (!string.IsNullOrWhiteSpace(resolved) && !string.Equals(resolved, boss.nameKey, StringComparison.OrdinalIgnoreCase))
                    return resolved;
            }
            if (!string.IsNullOrWhiteSpace(boss.entityCode)) return boss.entityCode;
            return bossKey;
        }

        // ---- Admin / Operator Tooling ----

        /// <summary>
        /// Forces rotation to the next configured boss immediately.
        /// </summary>
        public void ForceRotate()
        {
            rotationSystem.Advance();
        }

        /// <summary>
        /// Directly sets the active boss key and restarts the rotation cycle.
        /// </summary>
        public void SetActiveBoss(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey) || modeConfig == null) return;

            // The previous entry is read before SetActiveKey changes it, so the old key can still
            // be despawned and deactivated.
            var previousEntry = rotationSystem.GetActiveEntry();
            string previousKey = previousEntry?.Key;

            // Update rotation system active key
            rotationSystem.SetActiveKey(bossKey);

            // Despawn old boss if alive
            if (previousKey != null && isSpawned)
            {
                try
                {
                    spawnLifecycle.DespawnBoss(previousKey, new EntityDespawnData
                    {
                        Reason = EnumDespawnReason.Removed
                    });
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Failed to despawn previous boss '{0}' on SetActiveBoss: {1}", previousKey, ex);
                }
            }

            // The dead cooldown and spawn point are reset, and any animation is cancelled, so the
            // new boss can spawn at point 0 right away.
            isSpawned = false;
            deadUntilTotalHours = 0;
            currentPointIndex = 0;
            CancelSpawnAnimation();

            // Deactivate previous boss tracking
            if (previousKey != null) entityTracker.SetActive(previousKey, false);
            entityTracker.SetActive(bossKey, true);

            // Reset rotation timer from now (fresh cycle)
            double nowHours = sapi?.World?.Calendar?.TotalHours ?? 0;
            var currentEntry = rotationSystem.GetActiveEntry();
            // Uses the active entry's interval, or rotationDays times hours per day when the entry
            // has none. For example, 3 days × 24 puts the next rotation 72 h from now.
            double rotInterval = currentEntry?.RotationIntervalHours > 0
                ? currentEntry.RotationIntervalHours
                : modeConfig.rotationDays * (sapi?.World?.Calendar?.HoursPerDay ?? 24.0);
            rotationSystem.ScheduleNextRotation(nowHours + rotInterval);

            // Re-run rotation callback so other subsystems react to new boss
            var newEntry = rotationSystem.GetActiveEntry();
            // OnRotationAdvanced repeats part of this reset and also despawns outgoing keys,
            // publishes quest events, broadcasts and resets stale quests.
            OnRotationAdvanced(previousEntry, newEntry);

            QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator] Admin set active boss to '{0}' for encounter '{1}'",
                bossKey, EncounterId);
        }

        /// <summary>
        /// Resets stale ambient quests for all online players.
        /// Called on boss rotation so fresh defeats are required each cycle.
        /// </summary>
        private void ResetStaleQuestsForOnlinePlayers()
        {
            if (sapi == null) return;
            // Each online player is checked on their own.
            foreach (var sp in QuestOnlinePlayers.All)
            {
                if (sp == null) continue;
                ResetStaleQuestsForPlayer(sp);
            }
        }

        /// <summary>
        /// Resets only stale (no longer completable) ambient quests for a single player.
        /// Leaves still-completable quests untouched so partially-completed fights keep their progress.
        /// </summary>
        internal void ResetStaleQuestsForPlayer(IServerPlayer sp)
        {
            if (sapi == null || sp == null) return;
            var questSystem = QuestSystemCache.Get(sapi);
            if (questSystem == null) return;

            // A quest is a reset candidate iff it's an ambient encounter quest (ANY encounter)
            // AND it is not an active ambient quest. Non-ambient quests are untouched.
            var encounterRunner = sapi.ModLoader.GetModSystem<EncounterRunnerSystem>(true);
            // The runner system decides which quests count as ambient; without it nothing is
            // reset.
            if (encounterRunner == null) return;

            try
            {
                var activeQuests = questSystem.GetPlayerQuests(sp.PlayerUID);
                if (activeQuests == null || activeQuests.Count == 0) return;

                // Reverse-iterate so removals from the list during reset don't shift the cursor.
                for (int i = activeQuests.Count - 1; i >= 0; i--)
                {
                    var quest = activeQuests[i];
                    if (quest == null || string.IsNullOrWhiteSpace(quest.questId)) continue;

                    // A quest is reset only when it is ambient, not among the active ambient
                    // quests, and still not completable after EnsureInitialized. Its cooldown is
                    // cleared as well, so it can be taken again.
                    if (encounterRunner.IsAmbientQuest(quest.questId)
                        && !encounterRunner.IsActiveAmbientQuest(quest.questId))
                    {
                        quest.EnsureInitialized(sp);
                        if (quest.IsCompletable(sp)) continue;
                        QuestSystemAdminUtils.ResetQuestForPlayer(questSystem, sp, quest.questId, sapi);
                        QuestSystemAdminUtils.ClearQuestCooldownForPlayer(sp, quest.questId);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Failed to reset stale quests for player '{0}': {1}", sp.PlayerUID, ex);
            }
        }

        /// <summary>
        /// Returns true if the current boss has been damaged recently enough to warrant
        /// postponing rotation (e.g. an admin is mid-encounter).
        /// </summary>
        public bool ShouldPostponeRotation(double nowHours)
        {
            if (modeConfig == null) return false;
            // Only the active boss's lifecycle state machine is checked; no adapter or no state
            // machine means no postponement.
            var activeAdapter = GetActiveAdapter();
            if (activeAdapter == null) return false;

            var stateMachine = spawnLifecycle.GetStateMachine(activeAdapter.BossKey);
            if (stateMachine == null) return false;

            double lastDamage = stateMachine.LastDamageTimeHours;
            if (lastDamage <= 0) return false;

            double sinceDamage = nowHours - lastDamage;
            // For example, last damage at 50.0 h, now 50.3 h and a 0.5 h window give true, and the
            // rotation tick is skipped for this OnTick.
            return sinceDamage < modeConfig.rotationPostponeAfterDamageHours;
        }

        internal static DiscordBroadcastKind ResolveDiscordKind(string kindStr)
        {
            // Blank or unknown names fall back to BossHuntEvent. Parsing ignores case, and
            // Enum.TryParse also accepts numeric strings.
            if (string.IsNullOrWhiteSpace(kindStr)) return DiscordBroadcastKind.BossHuntEvent;
            if (Enum.TryParse<DiscordBroadcastKind>(kindStr, ignoreCase: true, out var kind))
                return kind;
            return DiscordBroadcastKind.BossHuntEvent;
        }

        /// <summary>
        /// Spawns the currently active boss via BossSpawnLifecycle.
        /// Returns the spawned entity, or null if spawn failed/blocked.
        /// </summary>
        public Entity SpawnActiveBoss()
        {
            var adapter = GetActiveAdapter();
            // Needs a valid adapter and at least one anchor point.
            if (adapter == null || !adapter.IsValid) return null;
            if (!anchorStore.HasPoints(EncounterId)) return null;

            // Belt-and-suspenders guard: never spawn if any subsystem already
            // reports alive, loaded, or chunk-unloaded-alive for this boss.
            if (!VsQuest.Systems.EncounterEngine.BossSpawnGuard.IsSafeToSpawn(spawnLifecycle, adapter.BossKey))
                return null;

            // No spawn happens when the current point index has no usable position.
            if (!adapter.TryGetSpawnPoint(currentPointIndex, out var spawnPos, out int dim))
                return null;

            // Spawn via lifecycle with configurator callback
            var anchorPoint = adapter.GetAnchorPoint(currentPointIndex);
            // The time is taken before the spawn call and passed to the configurator callback
            // given to SpawnBoss.
            double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;

            return spawnLifecycle.SpawnBoss(adapter, spawnPos, dim, entity =>
            {
                ConfigureBossEntity(entity, adapter, anchorPoint, dim, nowHours);
            });
        }

        /// <summary>
        /// Configures a newly spawned boss entity with all ambient boss settings.
        /// </summary>
        private void ConfigureBossEntity(Entity entity, Systems.EncounterEngine.AmbientSpawnAdapter adapter,
            Systems.EncounterEngine.AmbientAnchorPoint anchorPoint, int dim, double nowHours)
        {
            if (entity == null || adapter == null) return;

            // The boss entry is looked up by the adapter's key, with the active boss as the
            // fallback.
            var bossEntry = modeConfig?.FindBoss(adapter.BossKey) ?? GetActiveBoss();

            BlockPos leashCenter = null;
            float leashRange = 0f;
            float outOfCombatLeashRange = 0f;

            // Leash ranges use the boss config when positive, else the anchor's, else 0. Without
            // an anchor point no leash centre is set.
            if (anchorPoint != null)
            {
                leashCenter = new BlockPos(anchorPoint.X, anchorPoint.Y, anchorPoint.Z, dim);
                if (bossEntry != null && bossEntry.leashRange > 0) leashRange = bossEntry.leashRange;
                else if (anchorPoint.LeashRange > 0) leashRange = anchorPoint.LeashRange;

                if (bossEntry != null && bossEntry.outOfCombatLeashRange > 0) outOfCombatLeashRange = bossEntry.outOfCombatLeashRange;
                else if (anchorPoint.OutOfCombatLeashRange > 0) outOfCombatLeashRange = anchorPoint.OutOfCombatLeashRange;
            }

            // Tier 0 and a null quest id are passed, so this path does not stamp tier or quest
            // information on the entity.
            Systems.EncounterEngine.BossEntityConfigurator.Configure(
                entity,
                modeConfig,
                bossEntry,
                nowHours: nowHours,
                spawnTier: 0,
                questId: null,
                anchorPos: leashCenter,
                leashRange: leashRange,
                outOfCombatLeashRange: outOfCombatLeashRange);
        }

        // ---- Admin controls (despawn / respawn) ----

        /// <summary>
        /// Despawns the currently active tracked boss entity (if alive).
        /// Called by the spawn block when removed so the boss doesn't linger.
        /// </summary>
        public void DespawnActiveBoss()
        {
            // isSpawned is read before anything changes it and decides, together with a live
            // tracked entity, whether a despawn is requested.
            bool wasSpawned = isSpawned;

            var activeBoss = GetActiveBoss();
            if (activeBoss != null)
            {
                var entity = entityTracker?.GetTrackedEntity(activeBoss.bossKey);
                // A despawn is requested when either isSpawned was set or a live tracked entity
                // exists.
                if (wasSpawned || (entity != null && entity.Alive))
                {
                    try
                    {
                        spawnLifecycle.DespawnBoss(activeBoss.bossKey, new EntityDespawnData
                        {
                            Reason = EnumDespawnReason.Removed
                        });
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Failed to despawn active boss '{0}' on control block removal: {1}", activeBoss.bossKey, ex);
                    }
                }
                // Both flags are cleared even if the despawn threw, because the exception is
                // caught and logged above.
                isSpawned = false;
                bossSpawnedForHud = false;
            }
            else
            {
                // If no active boss, fallback: despawn any boss tracked by this orchestrator
                if (modeConfig?.bosses != null)
                {
                    // With no active boss, every live tracked boss of this encounter is despawned
                    // instead.
                    foreach (var boss in modeConfig.bosses)
                    {
                        if (boss == null || string.IsNullOrWhiteSpace(boss.bossKey)) continue;
                        var entity = entityTracker?.GetTrackedEntity(boss.bossKey);
                        if (entity != null && entity.Alive)
                        {
                            try
                            {
                                spawnLifecycle.DespawnBoss(boss.bossKey, new EntityDespawnData
                                {
                                    Reason = EnumDespawnReason.Removed
                                });
                            }
                            catch (Exception ex)
                            {
                                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Failed to despawn boss '{0}' on control block removal: {1}", boss.bossKey, ex);
                            }
                        }
                    }
                }
                isSpawned = false;
                bossSpawnedForHud = false;
            }
        }

        private void OnBossSpawned(string bossKey, Entity entity, Systems.BossLifecycle.IBossSpawnConfig cfg)
        {
            if (sapi == null) return;

            // Only react to bosses belonging to this encounter
            var active = GetActiveBoss();
            // A boss counts as this encounter's own when it is the active boss or any configured
            // boss, compared without regard to case.
            bool isOwnBoss = active != null && string.Equals(active.bossKey, bossKey, StringComparison.OrdinalIgnoreCase);
            if (!isOwnBoss && modeConfig?.bosses != null)
            {
                foreach (var boss in modeConfig.bosses)
                {
                    if (boss != null && string.Equals(boss.bossKey, bossKey, StringComparison.OrdinalIgnoreCase))
                    {
                        isOwnBoss = true;
                        break;
                    }
                }
            }
            if (!isOwnBoss) return;

            // Set before the bricks are built, so spawn attempts are blocked from here on.
            isSpawned = true;

            // Reward bricks are created before the others so loot and scoring exist for the whole
            // fight. Systems from an earlier spawn are released first.
            CleanupBossBricks();
            CleanupEncounterBricks();
            InitializeRewardBricks();

            // The boss's health scales with the group of players in range at its spawn.
            entity.ScaleHealth(ComputeGroupScaling(sapi.World.AllOnlinePlayers.Count(p => IsPlayerInHudRange(p.PlayerUID))).bossHealthMult);

            // The encounter bricks are anchored at the current spawn point. An out-of-range index
            // gives a null position and dimension 0.
            var points = anchorStore?.GetOrderedPoints(EncounterId);
            var point = points != null && currentPointIndex < points.Count ? points[currentPointIndex] : null;
            var anchorPos = point?.GetSpawnPosition();
            int dim = point?.Dimension ?? 0;
            // Participants are passed as an empty list, so zone and spectator systems start with
            // no registered participants.
            InitializeEncounterBricks(anchorPos, dim, new List<string>());

            // Boss bricks come last; the add manager may start phase 0 against this entity
            // immediately.
            InitializeBossBricks(entity, bossKey);

            // Clear per-fight hit tags on all online players
            foreach (var player in sapi.World.AllOnlinePlayers)
            {
                // Flags and timestamps are cleared on every online player, in range or not, so
                // HasFreshTag starts from nothing for this fight.
                var wa = player.Entity?.WatchedAttributes;
                if (wa == null) continue;
                wa.SetBool("brinevan:ossuary:explosion-hit", false);
                wa.SetBool("brinevan:ossuary:bite-hit", false);
                wa.SetBool("brinevan:ossuary:illusion-hit", false);
                wa.SetDouble("brinevan:ossuary:explosion-hit-at", 0);
                wa.SetDouble("brinevan:ossuary:bite-hit-at", 0);
                wa.SetDouble("brinevan:ossuary:illusion-hit-at", 0);
            }
        }

        private void OnBossDespawned(string bossKey, EntityDespawnData despawnData)
        {
            var active = GetActiveBoss();
            bool isOwnBoss = active != null && string.Equals(active.bossKey, bossKey, StringComparison.OrdinalIgnoreCase);
            if (!isOwnBoss) isOwnBoss = FindConfigBoss(bossKey) != null;
            // Despawns of bosses outside this encounter are ignored.
            if (!isOwnBoss) return;

            // Chunk unloads keep the boss alive in the world
            if (despawnData != null && despawnData.Reason == EnumDespawnReason.Unload) return;

            // Chunk unloads return above, so only real removals and deaths clear the spawned flag.
            isSpawned = false;

            // Each mode soft-resets its fight instances for this boss, and an exception from one
            // mode is logged without stopping the rest.
            foreach (var mode in registeredModes)
            {
                if (mode == null) continue;
                try
                {
                    mode.SoftResetForBoss(bossKey);
                }
                catch (Exception ex)
                {
                    QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator.Spawn] Failed to soft-reset fight instances for '{0}': {1}", bossKey, ex);
                }
            }
        }

        /// <summary>
        /// Force despawns and rebirths the current active boss immediately.
        /// </summary>
        public void ForceRespawnBoss()
        {
            if (modeConfig == null) return;

            // Despawn the active boss if spawned
            var active = GetActiveBoss();
            // The active boss is despawned only when this orchestrator believes it is spawned.
            if (active != null && isSpawned)
            {
                try
                {
                    spawnLifecycle.DespawnBoss(active.bossKey, new EntityDespawnData
                    {
                        Reason = EnumDespawnReason.Removed
                    });
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] ForceRespawn: failed to despawn '{0}': {1}", active.bossKey, ex);
                }
            }

            // Also despawn any tracked bosses (for encounters with multiple boss keys)
            foreach (var (boss, entity) in GetAliveTrackedBosses())
            {
                // Live tracked bosses are despawned as well, so the active one may get a second
                // DespawnBoss call.
                if (boss == null) continue;
                try
                {
                    spawnLifecycle.DespawnBoss(boss.bossKey, new EntityDespawnData
                    {
                        Reason = EnumDespawnReason.Removed
                    });
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] ForceRespawn: failed to despawn '{0}': {1}", boss.bossKey, ex);
                }
            }

            // The cooldown is cleared and the animation cancelled, then a direct spawn at the
            // current point runs without animation or a proximity check.
            isSpawned = false;
            deadUntilTotalHours = 0;
            CancelSpawnAnimation();
            SpawnActiveBoss();

            QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator] Admin force-respawn for encounter '{0}'", EncounterId);
        }

        // ---- Spawn animation (cosmetic) ----

        public bool IsSpawnAnimationPlaying => spawnAnimState == SpawnAnimState.Playing;

        /// <summary>
        /// Returns true if an animation was started (or is already playing).
        /// Returns false if animation cannot run (no player nearby, no config, etc.).
        /// </summary>
        private bool TryStartSpawnAnimation(Systems.EncounterEngine.AmbientSpawnAdapter adapter)
        {
            // An invalid config is logged, throttled, and reported as not started, so the caller
            // falls back to a plain spawn.
            var animCfg = definition?.spawnAnimation;
            if (animCfg == null || !animCfg.IsValid())
            {
                LogImportantThrottled("spawnanim/no-valid-spawn-animation",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' no valid spawn animation", EncounterId);
                return false;
            }

            // Already playing counts as started
            if (spawnAnimState == SpawnAnimState.Playing)
                return true;

            // Self-heal: a leftover Complete state is reset to Idle so a fresh attempt can proceed.
            if (spawnAnimState == SpawnAnimState.Complete)
            {
                QuestLog.Important("encounter/combat",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' animation state Complete, forcing Idle", EncounterId);
                spawnAnimState = SpawnAnimState.Idle;
            }

            // Each failure below is logged through a separate throttle key, so different causes
            // are not hidden by one another.
            if (!anchorStore.HasPoints(EncounterId))
            {
                LogImportantThrottled("spawnanim/no-anchor-points",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' no anchor points", EncounterId);
                return false;
            }

            if (!adapter.TryGetSpawnPoint(currentPointIndex, out var spawnPos, out int dim))
            {
                LogImportantThrottled("spawnanim/no-spawn-point",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' no spawn point at index {1}",
                    EncounterId, currentPointIndex);
                return false;
            }

            // Only require a player to be NEAR the spawn point for the animation to trigger
            float triggerRange = animCfg.triggerRange;
            // The trigger range is measured from the spawn point, not from the raised centre.
            if (!AnyPlayerNearPoint(spawnPos.X, spawnPos.Y, spawnPos.Z, dim, triggerRange))
            {
                LogImportantThrottled("spawnanim/no-player-trigger-range",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' no player within triggerRange {1} of ({2:F1},{3:F1},{4:F1})",
                    EncounterId, triggerRange, spawnPos.X, spawnPos.Y, spawnPos.Z);
                return false;
            }

            // Record animation center and start time
            spawnAnimCenter = new Vec3d(spawnPos.X, spawnPos.Y + 1.0, spawnPos.Z);
            // World time is recorded as the start; TickSpawnAnimation measures the duration from
            // it.
            spawnAnimStartMs = sapi.World.ElapsedMilliseconds;
            spawnAnimState = SpawnAnimState.Playing;

            string sLabel = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator] Spawn animation started for '{0}' at ({1}, {2}, {3}), duration={4:F1}" + sLabel,
                EncounterId, spawnAnimCenter.X, spawnAnimCenter.Y, spawnAnimCenter.Z, animCfg.durationSeconds);

            // Play sound immediately
            PlaySpawnAnimationSound(animCfg);

            // Initial particle burst
            SpawnAnimationParticles(animCfg, spawnAnimCenter);

            // Broadcast to clients
            BroadcastSpawnAnimationPacket(animCfg, spawnAnimCenter, dim);

            // Send chat notification to all players if configured
            SendSpawnAnimationChat(animCfg, spawnAnimCenter, dim);

            // Sound, first particles, client packet and chat all happen on the starting tick;
            // later ticks only add particles until the duration ends.
            return true;
        }

        private void TickSpawnAnimation(Systems.EncounterEngine.AmbientSpawnAdapter adapter)
        {
            // Only a Playing animation advances. A missing config or world cancels it.
            if (spawnAnimState != SpawnAnimState.Playing) return;
            var animCfg = definition?.spawnAnimation;
            if (animCfg == null || sapi?.World == null)
            {
                CancelSpawnAnimation();
                return;
            }

            // For example, started at 40000 ms and now at 45500 ms gives 5.5 s; with
            // durationSeconds 5 the boss spawns on this tick. OnTick runs every 2 s, so completion
            // lands on the first tick at or after the duration.
            double elapsedSeconds = (sapi.World.ElapsedMilliseconds - spawnAnimStartMs) / 1000.0;
            if (elapsedSeconds >= animCfg.durationSeconds)
            {
                // Animation complete — transition to Complete BEFORE spawning so that
                // any re-entry guard checks see Complete and don't retry.
                spawnAnimState = SpawnAnimState.Complete;
                // The climax particles appear before the spawn call and whether or not it
                // succeeds.
                SpawnAnimationClimaxParticles(animCfg, spawnAnimCenter);

                // ACTUALLY SPAWN THE BOSS
                var bossEntity = SpawnActiveBoss();
                if (bossEntity != null)
                {
                    QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator] Spawn animation complete for '{0}', boss spawned (entityId={1})",
                        EncounterId, bossEntity.EntityId);
                }
                else
                {
                    QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Spawn animation complete for '{0}' but boss spawn failed",
                        EncounterId);
                }

                // The state returns to Idle whether or not the spawn worked, so later ticks can
                // make a new attempt.
                spawnAnimState = SpawnAnimState.Idle;
                spawnAnimCenter = null;
            }
            else
            {
                // Ongoing ambient particles
                SpawnAnimationParticles(animCfg, spawnAnimCenter);
            }
        }

        /// <summary>
        /// Returns at once when already Idle, so repeated calls write no log.
        /// </summary>
        public void CancelSpawnAnimation()
        {
            if (spawnAnimState == SpawnAnimState.Idle) return;
            QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator] Spawn animation cancelled for '{0}'", EncounterId);
            spawnAnimState = SpawnAnimState.Idle;
            spawnAnimCenter = null;
            if (spawnAnimParticleTickId != 0 && sapi != null)
            {
                sapi.Event.UnregisterGameTickListener(spawnAnimParticleTickId);
                spawnAnimParticleTickId = 0;
            }
        }

        /// <summary>
        /// Plays at spawnAnimCenter, so it must run after that field is set.
        /// </summary>
        private void PlaySpawnAnimationSound(Systems.EncounterEngine.EncounterSpawnAnimationConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(cfg.sound)) return;
            try
            {
                BossEffectPlayer.PlaySoundAt(sapi, spawnAnimCenter, cfg.sound, cfg.soundVolume, cfg.soundPitch);
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to play spawn animation sound '{0}': {1}", cfg.sound, e);
            }
        }

        /// <summary>
        /// Same floors and particle counts as the drop animation, but the default color is smoke.
        /// </summary>
        private void SpawnAnimationParticles(Systems.EncounterEngine.EncounterSpawnAnimationConfig cfg, Vec3d center)
        {
            if (string.IsNullOrWhiteSpace(cfg.particleType)) return;

            int color = cfg.particleColor != 0 ? cfg.particleColor : ParticleUtils.Colors.Smoke;
            float radius = Math.Max(0.5f, cfg.particleRadius);
            float height = Math.Max(1f, cfg.particleHeight);
            int intensity = Math.Max(1, cfg.particleIntensity);

            try
            {
                switch (cfg.particleType.ToLowerInvariant())
                {
                    case "spiral":
                        ParticleUtils.SpawnSpiral(sapi, center, radius, height, color, 36 * intensity, 0.25f);
                        break;
                    case "auraring":
                        ParticleUtils.SpawnAuraRing(sapi, center, radius, color, 20 * intensity, 0.4f);
                        break;
                    case "aurasphere":
                        ParticleUtils.SpawnAuraSphere(sapi, center, radius, color, 24 * intensity, 0.3f);
                        break;
                    case "falling":
                        ParticleUtils.SpawnFalling(sapi, center, radius, height, color, 20 * intensity, 0.25f);
                        break;
                    case "embers":
                        ParticleUtils.SpawnEmbers(sapi, center, radius, 15 * intensity, 0.2f);
                        break;
                    case "pillar":
                        ParticleUtils.SpawnPillar(sapi, center, height, radius, color, 20 * intensity);
                        break;
                    case "shockwave":
                        ParticleUtils.SpawnShockwave(sapi, center, radius, color, 30 * intensity, 0.5f);
                        break;
                    case "boneshatter":
                        QuestParticleUtils.SpawnBoneShatter(sapi, center, radius, intensity);
                        break;
                    case "primalhowl":
                        QuestParticleUtils.SpawnPrimalHowl(sapi, center, radius, 20 * intensity);
                        break;
                    case "stonecrumble":
                        QuestParticleUtils.SpawnStoneCrumble(sapi, center, radius, intensity);
                        break;
                    case "cryptchainpulse":
                        QuestParticleUtils.SpawnCryptChainPulse(sapi, center, radius, 16 * intensity);
                        break;
                    default:
                        QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator] Unknown particle type '{0}' in spawnAnimation.", cfg.particleType);
                        break;
                }
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to spawn animation particles: {0}", e);
            }
        }

        /// <summary>
        /// The climax uses a shockwave at 1.5× radius and an aura sphere at 1.2×, whatever
        /// particleType is, as long as it is non-blank. With radius 2 and intensity 2 this gives a
        /// radius-3 shockwave with 80 particles and a radius-2.4 sphere with 60.
        /// </summary>
        private void SpawnAnimationClimaxParticles(Systems.EncounterEngine.EncounterSpawnAnimationConfig cfg, Vec3d center)
        {
            if (string.IsNullOrWhiteSpace(cfg.particleType)) return;

            int color = cfg.particleColor != 0 ? cfg.particleColor : ParticleUtils.Colors.Smoke;
            float radius = Math.Max(0.5f, cfg.particleRadius);
            int intensity = Math.Max(1, cfg.particleIntensity);

            // Climax burst: expanded radius at the end
            try
            {
                // Strong shockwave burst
                {
                    ParticleUtils.SpawnShockwave(sapi, center, radius * 1.5f, color, 40 * intensity, 0.6f);
                }
                // Also spawn an aura sphere for visual impact
                {
                    ParticleUtils.SpawnAuraSphere(sapi, center, radius * 1.2f, color, 30 * intensity, 0.4f);
                }
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to spawn climax particles: {0}", e);
            }
        }

        private void BroadcastSpawnAnimationPacket(Systems.EncounterEngine.EncounterSpawnAnimationConfig cfg, Vec3d center, int dim)
        {
            try
            {
                // Unlike the drop packet, this one carries durationSeconds, so clients receive the
                // animation's length.
                var pkt = new Systems.EncounterEngine.AmbientSpawnAnimationPacket
                {
                    encounterId = EncounterId,
                    posX = center.X,
                    posY = center.Y,
                    posZ = center.Z,
                    screenShake = cfg.screenShake,
                    particleType = cfg.particleType,
                    particleColor = cfg.particleColor,
                    particleRadius = cfg.particleRadius,
                    particleHeight = cfg.particleHeight,
                    particleIntensity = cfg.particleIntensity,
                    sound = cfg.sound,
                    soundVolume = cfg.soundVolume,
                    soundPitch = cfg.soundPitch,
                    durationSeconds = cfg.durationSeconds
                };

                // Sent to every client on the HUD channel; there is no range filter here.
                sapi.Network.GetChannel("brinevan-encounter-hud").BroadcastPacket(pkt);
            }
            catch (Exception e)
            {
                QuestLog.Error("encounter/combat", "[AmbientEncounterOrchestrator] Failed to broadcast spawn animation packet: {0}", e);
            }
        }

        private void SendSpawnAnimationChat(Systems.EncounterEngine.EncounterSpawnAnimationConfig cfg, Vec3d center, int dim)
        {
            if (string.IsNullOrWhiteSpace(cfg.chatMessageKey)) return;

            // The scope carries the encounter and position, so each player's chat preferences can
            // filter by encounter and location.
            var scope = new ChatNotifyScope("encounter-awaken")
                .ForEncounter(EncounterId)
                .At(center, dim);

            foreach (var player in QuestOnlinePlayers.All)
            {
                if (player == null) continue;
                // Each player gets the text in their own language; untranslated keys are skipped
                // for that player.
                if (!ChatNotifyPrefs.ShouldReceive(player, scope)) continue;

                string msg = LocalizationUtils.GetL(player.LanguageCode, cfg.chatMessageKey);
                if (string.IsNullOrWhiteSpace(msg) || msg == cfg.chatMessageKey)
                    continue;

                var prefixed = ChatFormatUtil.PrefixAlert(msg);
                player.SendMessage(GlobalConstants.GeneralChatGroup, prefixed, EnumChatType.Notification);
            }
        }

        private bool AnyPlayerNearPoint(double x, double y, double z, int dim, float range)
        {
            if (sapi == null) return false;
            float r = range;
            float rSq = r * r;
            // The nearest player is tracked across all dimensions only for the diagnostic log; the
            // range test below counts only players in the same dimension.
            double bestDist = double.MaxValue;
            IPlayer bestPlayer = null;
            foreach (var sp in QuestOnlinePlayers.All)
            {
                if (sp?.Entity?.Pos == null) continue;
                var pos = sp.Entity.Pos;
                double dx = pos.X - x;
                double dy = pos.Y - y;
                double dz = pos.Z - z;
                double distSq = dx*dx + dy*dy + dz*dz;
                if (distSq < bestDist)
                {
                    bestDist = distSq;
                    bestPlayer = sp;
                }
                // Dimension must match
                {
                    if (pos.Dimension != dim) continue;
                    // Returns on the first match, so the log below is written only when nobody
                    // qualified.
                    if (distSq <= rSq) return true;
                }
            }

            if (bestPlayer?.Entity?.Pos != null)
            {
                var bestPos = bestPlayer.Entity.Pos;
                // The distance in the log is the square root of the stored squared distance.
                LogImportantThrottled("spawnanim/nearest-player",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' nearest player {1}: pos=({2:F1},{3:F1},{4:F1}) dim={5}, distance={6:F1}, range={7}",
                    EncounterId, bestPlayer.PlayerUID, bestPos.X, bestPos.Y, bestPos.Z, bestPos.Dimension, Math.Sqrt(bestDist), r);
            }
            else
            {
                LogImportantThrottled("spawnanim/no-online-players",
                    "[AmbientEncounterOrchestrator.SpawnAnimation] '{0}' no online players", EncounterId);
            }
            return false;
        }

        // ---- Save / Restore ----

        private string SaveKey => $"ambient.{EncounterId}.state";

        /// <summary>Gets the current spawn point index.</summary>
        public int CurrentPointIndex => currentPointIndex;

        /// <summary>Gets the dead-until time.</summary>
        public double DeadUntilTotalHours => deadUntilTotalHours;

        /// <summary>Gets whether a boss is currently spawned.</summary>
        public bool IsSpawned => isSpawned;

        /// <summary>
        /// Sets the dead-until cooldown (used when external systems like clone-kill
        /// need to prematurely end the boss lifecycle).
        /// </summary>
        public void SetDeadCooldown(double untilTotalHours)
        {
            // Overwrites without comparison; a value of 0 or less means no cooldown.
            deadUntilTotalHours = untilTotalHours;
        }

        /// <summary>
        /// Saves orchestrator state to SaveGame.
        /// </summary>
        public void SaveState()
        {
            if (sapi == null) return;
            try
            {
                // Saves the rotation key, next rotation time, point index, dead-until time, next
                // relocation time and spawned flag under a per-encounter key.
                var state = new AmbientOrchestratorState
                {
                    encounterId = EncounterId,
                    activeBossKey = rotationSystem.GetActiveKey(),
                    currentPointIndex = currentPointIndex,
                    deadUntilTotalHours = deadUntilTotalHours,
                    nextRotationTotalHours = rotationSystem.GetNextRotationTime(),
                    nextRelocateAtTotalHours = nextRelocateAtTotalHours,
                    isSpawned = isSpawned
                };
                // A failed save is logged and the in-memory state is unchanged.
                sapi.WorldManager.SaveGame.StoreData(SaveKey, state);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.State] Failed to save state: {0}", ex);
            }
        }

        private void RestoreState()
        {
            if (sapi == null) return;
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<AmbientOrchestratorState>(SaveKey);
                // A missing record, or one saved for another encounter id (compared without regard
                // to case), starts a fresh rotation.
                if (data == null || !string.Equals(data.encounterId, EncounterId, StringComparison.OrdinalIgnoreCase))
                {
                    // Fresh start
                    InitializeFreshRotation();
                    return;
                }

                // Restore saved values
                if (!string.IsNullOrWhiteSpace(data.activeBossKey))
                    rotationSystem.SetActiveKey(data.activeBossKey);
                // These values are restored before Start's relink step, which can then set
                // isSpawned and the HUD fight state if the boss is found alive.
                currentPointIndex = data.currentPointIndex;
                deadUntilTotalHours = data.deadUntilTotalHours;
                nextRelocateAtTotalHours = data.nextRelocateAtTotalHours;
                isSpawned = data.isSpawned;

                // Restore rotation timer
                double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;
                // Initialize from saved timer
                rotationSystem.Initialize(data.nextRotationTotalHours, data.activeBossKey);

                QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator.State] Restored state for '{0}': activeBoss={1}, pointIndex={2}, isSpawned={3}",
                    EncounterId, data.activeBossKey, currentPointIndex, isSpawned);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.State] Failed to restore state: {0}", ex);
                // A failed restore also falls back to a fresh rotation.
                InitializeFreshRotation();
            }
        }

        /// <summary>
        /// After a server restart, restore isSpawned / bossSpawnedForHud / fightStartMs / _hudBossKey
        /// if the active boss is still alive and tracked.
        /// Only acts when the restored state is not already linked.
        /// </summary>
        private void RelinkActiveBossIfAlive()
        {
            if (sapi == null || modeConfig == null) return;
            try
            {
                var active = GetActiveBoss();
                if (active == null) return;

                var entity = entityTracker?.GetTrackedEntity(active.bossKey);
                if (entity == null || !entity.Alive) return;

                // Runs in Start and on every OnTick. It acts only when either flag is false while
                // the active boss is alive, so after the first link it is just a lookup.
                if (!isSpawned || !bossSpawnedForHud)
                {
                    isSpawned = true;
                    bossSpawnedForHud = true;
                    // Fight start is set to now, not to the original spawn time, so HUD elapsed
                    // time after a restart counts from the relink.
                    if (sapi.World != null) fightStartMs = sapi.World.ElapsedMilliseconds;
                    _hudBossKey = active.bossKey;
                    // record server-clock fight start for achievement earned-since check
                    _fightStartUtcSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    lastBossName = Systems.EncounterEngine.EncounterHudSnapshotBuilder.GetBossNameForHud(entity);
                    MarkHudDirtyForAllInRange();
                    QuestLog.Important("encounter/combat", "[AmbientEncounterOrchestrator.State] Re-linked live active boss '{0}' for encounter '{1}'",
                        active.bossKey, EncounterId);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[AmbientEncounterOrchestrator.State] RelinkActiveBossIfAlive failed for '{0}': {1}", EncounterId, ex);
            }
        }

        private void InitializeFreshRotation()
        {
            if (sapi == null || modeConfig == null) return;

            double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;
            double hoursPerDay = sapi.World?.Calendar?.HoursPerDay ?? 24.0;

            // Start with the first boss in config
            string firstKey = null;
            // The first configured boss starts active, and the first rotation is one interval from
            // now. For example, now 200 h with 7 days × 24 gives 368 h.
            if (modeConfig.bosses != null && modeConfig.bosses.Count > 0)
                firstKey = modeConfig.bosses[0].bossKey;

            // Schedule first rotation after the configured interval
            rotationSystem.Initialize(nowHours + (modeConfig.rotationDays * hoursPerDay), firstKey);
            QuestLog.Important("encounter/combat",
                "[AmbientEncounterOrchestrator.State] Initialized fresh rotation for '{0}', first rotation in {1} days, first boss={2}",
                EncounterId, modeConfig.rotationDays, firstKey ?? "(none)");
        }

        // ---- Game Tick ----

        private void OnTick(float dt)
        {
            // A disposed orchestrator or a missing mode config stops the tick before any work.
            if (disposed) return;
            if (modeConfig == null) return;

            // Cross-restart link: if a live tracked ambient boss exists but lifecycle state
            // shows idle, restore HUD and fight-state linkage so the HUD and isSpawned stay in sync.
            RelinkActiveBossIfAlive();

            // 1. Rotation processing
            double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;
            // HUD refresh is driven by the dedicated 500ms HUD tick

            if (!ShouldPostponeRotation(nowHours))
            {
                // The rotation advances only when the active boss has not been damaged recently; a
                // postponed rotation is checked again two seconds later.
                rotationSystem.TickRotation(nowHours);
            }

            // 2. Spawn processing
            var adapter = GetActiveAdapter();
            // An invalid adapter ends the tick, and only a null adapter is logged.
            if (adapter == null || !adapter.IsValid)
            {
                if (adapter == null)
                    LogImportantThrottled("tick/no-active-adapter",
                        "[AmbientEncounterOrchestrator.Tick] '{0}' no active adapter", EncounterId);
                return;
            }
            // While the boss is still dead the tick stops here, so there is no animation, spawn or
            // relocation.
            if (TryProcessDeadCooldown(adapter, nowHours))
            {
                if (deadUntilTotalHours > 0)
                    LogImportantThrottled("tick/boss-dead-cooldown",
                        "[AmbientEncounterOrchestrator.Tick] '{0}' boss dead, cooldown until {1:F2} hours (now {2:F2})",
                        EncounterId, deadUntilTotalHours, nowHours);
                return; // Boss is dead; cooldown still active, skip further processing
            }

            // 2.5. Spawn animation processing
            if (IsSpawnAnimationPlaying)
            {
                // During the animation no other spawn logic runs.
                TickSpawnAnimation(adapter);
                return; // While animating, don't do other spawn logic
            }
            if (TryProcessDeadCooldown(adapter, nowHours)) return;

            // 3. Soft reset / proximity spawn
            if (spawnStrategy.IsSummonMode)
            {
                // Summon mode soft-resets every alive tracked boss and ends the tick if any reset
                // happened; it never proximity-spawns here.
                if (TryProcessSoftResetsForTrackedBosses(nowHours)) return;
            }
            else
            {
                // In normal mode a soft reset is followed at once by a spawn attempt, or the
                // animation, for the adapter's boss.
                bool softReset = spawnLifecycle.TryProcessSoftReset(adapter, nowHours, adapter.SoftResetAntiSpamHours);
                if (softReset)
                {
                    TrySpawnOrStartAnimation(adapter);
                    return; // Don't also try proximity spawn this tick
                }
            }

            // 3.25. Active-alive guard — skip proximity spawn for bosses that are already
            // alive in the world. Prevents duplicate bosses when the rotation alternates
            // between bosses sharing anchor points.
            if (!spawnStrategy.IsSummonMode)
            {
                var trackedBoss = entityTracker?.GetTrackedEntity(adapter.BossKey);
                if (trackedBoss != null && trackedBoss.Alive)
                {
                    LogImportantThrottled("tick/boss-already-alive",
                        "[AmbientEncounterOrchestrator.Tick] '{0}' boss '{1}' already alive", EncounterId, adapter.BossKey);
                }
                else
                {
                    // Check if tracker holds alive (unloaded chunk) boss
                    bool trackerAlive = entityTracker?.TryGetTrackedBossPosition(
                        adapter.BossKey, 0, out _) ?? false;
                    // A tracked position for the boss means the tracker still holds it as alive in
                    // an unloaded chunk, so no spawn is attempted.
                    if (trackerAlive)
                    {
                        LogImportantThrottled("tick/boss-alive-unloaded",
                            "[AmbientEncounterOrchestrator.Tick] '{0}' boss '{1}' alive in unloaded chunk, skip spawn",
                            EncounterId, adapter.BossKey);
                    }
                    else if (!VsQuest.Systems.EncounterEngine.BossSpawnGuard.IsSafeToSpawn(spawnLifecycle, adapter.BossKey))
                    {
                        LogImportantThrottled("tick/spawn-guard-active",
                            "[AmbientEncounterOrchestrator.Tick] '{0}' spawn guard active for boss '{1}'",
                            EncounterId, adapter.BossKey);
                    }
                    else
                    {
                        LogImportantThrottled("tick/proximity-spawn-check",
                            "[AmbientEncounterOrchestrator.Tick] '{0}' proximity spawn check for boss '{1}'",
                            EncounterId, adapter.BossKey);
                        // Only when no live or unloaded boss exists and the spawn guard allows it
                        // is a spawn or animation attempted.
                        TrySpawnOrStartAnimation(adapter);
                    }
                }
            }

            // 4. Relocation processing
            TryProcessRelocation(adapter, nowHours);
        }

        private void TrySpawnOrStartAnimation(Systems.EncounterEngine.AmbientSpawnAdapter adapter)
        {
            // isSpawned blocks every new attempt, animated or not.
            if (isSpawned)
            {
                LogImportantThrottled("tick/already-spawned",
                    "[AmbientEncounterOrchestrator.Tick] '{0}' boss '{1}' already spawned; skipping duplicate spawn",
                    EncounterId, adapter?.BossKey);
                return;
            }

            var animCfg = definition?.spawnAnimation;
            if (animCfg != null && animCfg.IsValid())
            {
                // A false result, such as no player within trigger range, falls through to the
                // plain proximity spawn.
                if (TryStartSpawnAnimation(adapter))
                    return; // Animation started or is already playing
                // Animation could not start (no player nearby) — fall through to plain spawn
            }

            // No animation or animation couldn't start — plain spawn
            TrySpawnIfPlayerNearby(adapter);
        }

        private bool TryProcessDeadCooldown(Systems.EncounterEngine.AmbientSpawnAdapter adapter, double nowHours)
        {
            // Returns true while the boss is still dead. On the first tick past the deadline it
            // clears the value and returns false, so spawning proceeds in the same tick. With
            // dead-until 48.0 h, 47.9 gives true and 48.1 clears it and gives false.
            if (deadUntilTotalHours <= 0) return false;
            if (nowHours < deadUntilTotalHours) return true; // Still dead

            // Cooldown expired — clear dead state so lifecycle can respawn
            deadUntilTotalHours = 0;
            return false;
        }

        private void TrySpawnIfPlayerNearby(Systems.EncounterEngine.AmbientSpawnAdapter adapter)
        {
            if (adapter == null || !adapter.IsValid) return;
            if (!anchorStore.HasPoints(EncounterId)) return;

            // Get current spawn point for configuration
            var anchorPoint = adapter.GetAnchorPoint(currentPointIndex);
            double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;
            int dim = anchorPoint?.Dimension ?? 0;

            // The proximity check and the spawn both happen inside the lifecycle; the out result
            // is discarded.
            spawnLifecycle.TrySpawnIfPlayerNearby(adapter, currentPointIndex, entity =>
            {
                ConfigureBossEntity(entity, adapter, anchorPoint, dim, nowHours);
            }, out _);
        }

        private bool TryProcessSoftResetsForTrackedBosses(double nowHours)
        {
            bool anyReset = false;
            if (entityTracker == null || modeConfig?.bosses == null) return false;

            foreach (var pair in GetAliveTrackedBosses())
            {
                var boss = pair.boss;
                var entity = pair.entity;
                if (boss == null || entity == null || !entity.Alive) continue;

                // A temporary adapter for each boss supplies that boss's soft-reset settings.
                // Every boss is processed, even after one has reset.
                var tempAdapter = new Systems.EncounterEngine.AmbientSpawnAdapter(boss, modeConfig, () => anchorStore.GetOrderedPoints(EncounterId));
                if (spawnLifecycle.TryProcessSoftReset(tempAdapter, nowHours, tempAdapter.SoftResetAntiSpamHours))
                    anyReset = true;
            }
            return anyReset;
        }
    }
}
