/*
 * Runs two kinds of encounters on the server and answers combat-quest queries about them. Wave
 * encounters are EncounterRunner instances keyed by encounter id, and playerEncounterMap links
 * each engaged player to one of them. Two one-second ticks prune finished runners and drive the
 * wave HUD, and runner states are saved on world save and read back at start. Each definition that
 * has a mode also gets an AmbientEncounterOrchestrator, which receives entity deaths, player
 * joins, combat events and accepted quests. StartServerSide wires this up in a fixed order:
 * trackers, HUD, boss pools, definitions, pity data, saved states, then orchestrators.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using ArcanumLib.Common;
using ArcanumLib.Data;
using ArcanumLib.Events;
using VsQuest.Events;
using VsQuest.Services;
using VsQuest.Systems.BossLifecycle;
using VsQuest.Systems.Combat;
using VsQuest.Systems.EncounterEngine;
using VsQuest.Systems.Interfaces;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Tracking;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Harmony.Items;

namespace VsQuest
{
    /// <summary>
    /// A ModSystem, so the loader calls Start on both sides and StartServerSide only on the server.
    /// Most ICombatQuestModule and IQuestModule members are explicit interface implementations, so
    /// callers must hold the object through those interfaces to reach them. Ambient queries read
    /// either the live orchestrators or the raw definitions, and the two can disagree when a mode
    /// has no running orchestrator.
    /// </summary>
    public class EncounterRunnerSystem : ModSystem, ICombatQuestModule, IQuestModule
    {
        // ── Ambient / Boss-Trial dispatchers ─────────────────────────────────
        // Keyed by encounter id. One orchestrator per encounter definition with mode != null.
        private readonly Dictionary<string, AmbientEncounterOrchestrator> ambientOrchestrators
            = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created once in InitializeAmbientEncounters and handed to every orchestrator, so all
        /// ambient encounters share one anchor store. It stays null until the server has started
        /// and the definitions are loaded.
        /// </summary>
        private AmbientAnchorStore ambientAnchorStore;
        /// <summary>
        /// Set first thing in StartServerSide and never set on the client, which is why many
        /// lookups below reach it through null-conditional access.
        /// </summary>
        private ICoreServerAPI sapi;
        /// <summary>
        /// Built on the entity tracker and shared by every EncounterRunner, the trigger handler and
        /// every ambient orchestrator.
        /// </summary>
        private BossSpawnLifecycle spawnLifecycle;
        private BossEntityTracker entityTracker;
        /// <summary>
        /// Persistence backend for runner states under RunnerStatesKey. It is fetched as a required
        /// mod system in StartServerSide and is read again by LoadStates before any runner is
        /// restored.
        /// </summary>
        private EncounterStateStore stateStore;
        /// <summary>
        /// Null when its constructor threw. Every use is null-conditional and OnHudTick returns
        /// early on null, so in that case the wave HUD is simply off and the rest keeps working.
        /// </summary>
        private EncounterHudSnapshotSync hudSync;
        private EncounterTriggerHandler triggerHandler;
        /// <summary>
        /// Loaded before the encounter configs and assigned to each definition inside the validate
        /// callback of LoadEncounterConfigs, because Resolve needs it to expand pool keys.
        /// </summary>
        private EncounterBossPoolRegistry bossPoolRegistry;

        // Asset registry for external encounter JSONs.
        private ModAssetRegistry<string, EncounterDefinition> encounterRegistry;

        // Registered encounter definitions by encounter id.
        private readonly Dictionary<string, EncounterDefinition> definitions = new(StringComparer.OrdinalIgnoreCase);

        // Active encounter instances by encounter id.
        private readonly Dictionary<string, EncounterRunner> activeRunners = new(StringComparer.OrdinalIgnoreCase);

        // Player UID -> encounter id for encounters they are currently engaged in
        private readonly Dictionary<string, string> playerEncounterMap = new(StringComparer.OrdinalIgnoreCase);

        // Tick listener for monitoring runner health.
        private long tickListenerId;
        /// <summary>
        /// Ids of the two one-second tick listeners. Zero means not registered, which Dispose
        /// checks before unregistering and then restores.
        /// </summary>
        private long hudTickListenerId;

        // Disposal guard — prevents re-entrant Dispose (e.g., Stop() called twice)
        private bool disposed;

        // Subscription to quest.accepted events.
        private EventBusSubscription ambientQuestAcceptedSub;

        // Lazily loaded challenge definitions, shared across fights so they are
        // not re-read and re-parsed for every status request.
        private Dictionary<string, VsQuest.Systems.Combat.ChallengeDefinition> sharedChallengeDefs;

        /// <summary>
        /// Null until StartServerSide has run. Callers get the same instance that runners,
        /// orchestrators and the trigger handler use.
        /// </summary>
        public BossSpawnLifecycle GetSharedSpawnLifecycle() => spawnLifecycle;

        public AmbientAnchorStore GetAmbientAnchorStore() => ambientAnchorStore;

        // ── BossHunt convenience helpers ──────────────────────────────────────

        public IEnumerable<AmbientEncounterOrchestrator> AmbientOrchestrators => ambientOrchestrators.Values;

        /// <summary>
        /// Case-insensitive lookup, because ambientOrchestrators uses OrdinalIgnoreCase. A blank id
        /// returns null before TryGetValue, which would throw on a null key.
        /// </summary>
        public AmbientEncounterOrchestrator GetAmbientOrchestrator(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId))
                return null;
            return ambientOrchestrators.TryGetValue(encounterId, out var orchestrator)
                ? orchestrator
                : null;
        }

        /// <summary>
        /// Scans only running orchestrators. A boss key from a definition that was skipped for
        /// having no bosses, or whose orchestrator failed to construct, returns false here but true
        /// from IsModuleTargetId.
        /// </summary>
        public bool IsAmbientBossKey(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId))
                return false;

            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch?.ModeConfig?.bosses == null) continue;
                foreach (var entry in orch.ModeConfig.bosses)
                {
                    if (entry == null || string.IsNullOrWhiteSpace(entry.bossKey)) continue;
                    if (string.Equals(entry.bossKey, targetId, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads definitions rather than orchestrators, so it also recognises quests of modes that
        /// never got an orchestrator. It returns at the first mode that matches, and definitions
        /// without a mode are skipped.
        /// </summary>
        public bool IsAmbientQuest(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId))
                return false;

            // Two lookups per encounter: the mode's quest mapping first, then a linear
            // scan over each boss's own questId.
            foreach (var kvp in definitions)
            {
                var def = kvp.Value;
                if (def == null) continue;
                var mode = def.mode;
                if (mode == null) continue;
                if (mode.FindBossByQuestId(questId).HasValue) return true;

                // Linear fallback over the boss entries.
                if (mode.bosses is null) continue;
                foreach (var boss in mode.bosses)
                {
                    if (boss == null) continue;
                    // Only the boss's own base questId is compared here. Tier quest ids are
                    // matched only through FindBossByQuestId above.
                    if (string.Equals(boss.questId, questId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Like <see cref="IsAmbientQuest(string)"/> but restricted to the boss currently rotated
        /// into the active slot, including the quest ids of its tiers.
        /// </summary>
        public bool IsActiveAmbientQuest(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId))
                return false;

            foreach (var kvp in ambientOrchestrators)
            {
                var orchestrator = kvp.Value;
                if (orchestrator == null) continue;

                // Only the boss currently rotated into each orchestrator counts. Orchestrators
                // with nothing rotated in are skipped.
                var activeEntry = orchestrator.GetActiveBoss();
                if (activeEntry == null) continue;

                if (string.Equals(activeEntry.questId, questId, StringComparison.OrdinalIgnoreCase))
                    return true;

                // A tiered boss can be fought under each tier's quest, so matching any tier's
                // questId counts as active. Example: if the active boss's tier 2 uses the given
                // quest id, the result is true even when the base questId differs.
                if (activeEntry.tierSet?.tiers != null)
                {
                    foreach (var tierKvp in activeEntry.tierSet.tiers)
                    {
                        if (string.Equals(tierKvp.Value?.questId, questId, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-blank active boss key in the orchestrators' enumeration order.
        /// With several ambient encounters only that one key comes back, and null when no
        /// orchestrator has an active boss with a key.
        /// </summary>
        public string GetActiveAmbientBossKey()
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var activeBoss = kvp.Value?.GetActiveBoss();
                if (activeBoss != null && !string.IsNullOrWhiteSpace(activeBoss.bossKey))
                    return activeBoss.bossKey;
            }
            return null;
        }

        /// <summary>
        /// Walks the orchestrators independently of GetActiveAmbientBossKey. When the first
        /// orchestrator's active boss has a key but a blank questId, the two methods can answer
        /// from different orchestrators.
        /// </summary>
        public string GetActiveAmbientQuestId()
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var activeBoss = kvp.Value?.GetActiveBoss();
                if (activeBoss != null && !string.IsNullOrWhiteSpace(activeBoss.questId))
                    return activeBoss.questId;
            }
            return null;
        }

        /// <summary>
        /// Returns the current (or last-known) world position for the active encounter boss.
        /// When the boss entity is alive, we read its live Pos; otherwise we fall back to the
        /// first anchor point. Returns false when nothing is resolvable.
        /// </summary>
        public bool TryGetAmbientBossPosition(string bossKey, out Vec3d pos, out int dimension, out bool isLive)
        {
            // The outs are reset first, so every false return leaves pos null, dimension 0 and
            // isLive false.
            pos = null;
            dimension = 0;
            isLive = false;
            if (string.IsNullOrWhiteSpace(bossKey))
                return false;

            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                var activeEntry = orch.GetActiveBoss();
                if (activeEntry == null)      continue;
                // Only an orchestrator whose currently active boss has this key is considered. A
                // key that is configured but not rotated in yields false.
                if (!string.Equals(activeEntry.bossKey, bossKey, StringComparison.OrdinalIgnoreCase)) continue;

                // The first matching orchestrator decides the result: without an adapter the
                // method returns false at once and does not try the remaining orchestrators.
                var adapter = orch.GetActiveAdapter();
                // No spawn adapter — nothing to locate.
                if (adapter == null) return false;

                // 1) Live entity — most accurate while the boss is loaded and alive.
                var entity = sapi?.World?.LoadedEntities?.Values
                    ?.FirstOrDefault(e => e is EntityAgent && string.Equals(
                        e.GetBehavior<EntityBehaviorQuestTarget>()?.TargetId, bossKey, StringComparison.OrdinalIgnoreCase));
                // The lookup above walks every loaded entity and takes the first agent whose
                // quest-target id matches. A dead match falls through to the anchor, so a corpse
                // position is never reported as live.
                if (entity != null && entity.Alive)
                {
                    pos       = new Vec3d(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
                    dimension = entity.Pos.Dimension;
                    isLive    = true;
                    return true;
                }

                // 2) Anchor point of the encounter — next-best.
                var anchors = orch.AnchorStore?.GetOrderedPoints(orch.EncounterId);
                if (anchors != null && anchors.Count > 0)
                {
                    // Index 0 of GetOrderedPoints is used as the fallback. Its dimension is passed
                    // out as well, so callers can place the boss in the right world dimension
                    // while isLive tells them the position is not tracked.
                    var anchor = anchors[0];
                    pos       = new Vec3d(anchor.X, anchor.Y, anchor.Z);
                    dimension = anchor.Dimension;
                    isLive    = false;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Must run after definitions are loaded and after spawnLifecycle and entityTracker exist,
        /// because each orchestrator is constructed with them. Definitions without a mode or
        /// without bosses get no orchestrator. A definition that throws is logged and skipped, and
        /// the two event subscriptions at the end are made however many orchestrators started.
        /// </summary>
        private void InitializeAmbientEncounters()
        {
            if (sapi == null) return;

            ambientAnchorStore = new AmbientAnchorStore();

            // One orchestrator for every definition with mode != null.
            foreach (var kvp in definitions)
            {
                var def = kvp.Value;
                if (def == null || !def.HasMode)
                    continue;

                if (def.mode?.bosses == null || def.mode.bosses.Count == 0)
                {
                    QuestLog.Info("encounter/combat",
                        "[EncounterRunnerSystem] Skipping ambient init for '{0}': mode has no bosses.",
                        def.encounterId);
                    continue;
                }

                try
                {
                    // Each orchestrator gets its own rotation system, so rotation timing is per
                    // encounter. The anchor store, spawn lifecycle and entity tracker are shared.
                    var rotationSystem = new BossRotationSystem(sapi);
                    var orchestrator = new AmbientEncounterOrchestrator(sapi, spawnLifecycle, entityTracker, rotationSystem, ambientAnchorStore, def);
                    orchestrator.SetRotationActiveCount(def.mode?.activeBossCount ?? 1);
                    // Register before Start().
                    ambientOrchestrators[def.encounterId] = orchestrator;
                    orchestrator.Start();
                    QuestLog.Important("encounter/combat",
                        "[EncounterRunnerSystem] Initialized ambient/trial orchestrator for '{0}' with {1} bosses.",
                        def.encounterId,
                        def.mode?.bosses?.Count ?? 0);
                }
                catch (Exception e)
                {
                    // Registration happens before Start, so if Start throws the orchestrator is
                    // already in ambientOrchestrators and later lookups still find it. A
                    // constructor failure leaves nothing registered.
                    QuestLog.Error("encounter/combat",
                        "[EncounterRunnerSystem] Failed to init ambient orchestrator for '{0}': {1}", def.encounterId, e);
                }
            }

            // Subscribed once, after every orchestrator exists. DisposeAmbientEncounters removes
            // exactly these two handlers.
            sapi.Event.OnEntityDeath += OnAmbientEntityDeath;
            sapi.Event.PlayerJoin += OnAmbientPlayerJoin;
        }

        /// <summary>
        /// The work is deferred through QuestDeferred under a key built from the player UID, so
        /// orchestrators act after the join event has returned. The disposed flag is checked again
        /// inside the callback because the system may be disposed before it runs. The UID is
        /// captured up front so the failure log can name the player.
        /// </summary>
        private void OnAmbientPlayerJoin(IServerPlayer player)
        {
            if (disposed || player == null) return;
            var playerUid = player.PlayerUID;
            QuestDeferred.Schedule("encounter-ambient-join-" + player.PlayerUID, () =>
            {
                if (disposed) return;
                try
                {
                    foreach (var kvp in ambientOrchestrators)
                    {
                        var orchestrator = kvp.Value;
                        if (orchestrator == null) continue;
                        // For each orchestrator, stale quests are reset first and then each
                        // registered mode restores that player's fight instances. A failure in any
                        // orchestrator stops the remaining ones for this join and is logged as a
                        // warning.
                        orchestrator.ResetStaleQuestsForPlayer(player);
                        foreach (var mode in orchestrator.GetRegisteredModes())
                        {
                            mode?.RestoreFightInstancesForPlayer(player);
                        }
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat",
                        "[EncounterRunnerSystem.Ambient] OnAmbientPlayerJoin failed for player '{0}': {1}",
                        playerUid, ex);
                }
            }, 1000);
        }

        private void OnAmbientEntityDeath(Entity entity, DamageSource damageSource)
        {
            // The disposed check keeps a death raised during shutdown from reaching orchestrators
            // that DisposeAmbientEncounters has already disposed.
            if (disposed || entity == null) return;

            // Forward the death to every orchestrator; one failing doesn't stop the rest.
            foreach (var kvp in ambientOrchestrators)
            {
                try
                {
                    kvp.Value?.OnEntityDeath(entity, damageSource);
                }
                catch (Exception e)
                {
                    QuestLog.Error("encounter/combat",
                        "[EncounterRunnerSystem] Ambient orchestrator '{0}' OnEntityDeath failed: {1}",
                        kvp.Key, e);
                }
            }
        }

        /// <summary>
        /// Called from OnWorldSave after the runner states are saved. Each orchestrator saves its
        /// own state, then each of its registered modes saves its progression. An orchestrator
        /// without registered modes only saves itself.
        /// </summary>
        private void SaveAmbientStates()
        {
            foreach (var kvp in ambientOrchestrators)
            {
                kvp.Value?.SaveState();
                // Persist per-mode progression so a server restart mid-climb doesn't
                // wipe the player's progress.
                var registeredModes = kvp.Value?.GetRegisteredModes() ?? new List<AmbientEncounterMode>();
                foreach (var mode in registeredModes)
                    mode?.SaveProgressionState();
            }
        }

        /// <summary>
        /// Unsubscribes first so that no death or join event reaches a disposed orchestrator. It
        /// then disposes and forgets every orchestrator and clears the shared anchor store. The
        /// store object itself is kept.
        /// </summary>
        private void DisposeAmbientEncounters()
        {
            if (sapi != null)
            {
                sapi.Event.OnEntityDeath  -= OnAmbientEntityDeath;
                sapi.Event.PlayerJoin     -= OnAmbientPlayerJoin;
            }

            foreach (var kvp in ambientOrchestrators)
            {
                kvp.Value?.Dispose();
            }
            ambientOrchestrators.Clear();

            ambientAnchorStore?.Clear();
        }

        /// <summary>
        /// Taken from the first definition in enumeration order whose mode has a progression block.
        /// Returns an empty string, never null, when there is none; CurrencyKey below follows the
        /// same rule.
        /// </summary>
        string ICombatQuestModule.ReputationKey
        {
            get
            {
                var pc = FindFirstProgressionConfig();
                return pc?.progression?.reputationKey ?? "";
            }
        }

        string ICombatQuestModule.CurrencyKey
        {
            get
            {
                var pc = FindFirstProgressionConfig();
                return pc?.progression?.currencyKey ?? "";
            }
        }

        string ICombatQuestModule.DefeatMessageLocalizationPrefix
        {
            get
            {
                // Use the ModeConfig's localizationPrefix, but only when an NPC reputation key
                // is configured; otherwise null.
                var pc = FindFirstProgressionConfig();
                // The prefix comes from FindFirstModeConfig. That can be a different definition
                // from the one that supplied the NPC reputation key, when the first mode in
                // enumeration order has no progression block.
                if (pc?.progression?.npcReputationKey == null) return null;
                return FindFirstModeConfig()?.localizationPrefix;
            }
        }

        /// <summary>
        /// Collects the rotation system's active keys from every orchestrator. List.Contains uses
        /// the default ordinal comparer, so two keys that differ only in case are both kept.
        /// </summary>
        List<string> ICombatQuestModule.GetActiveBossKeys()
        {
            var keys = new List<string>();
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var key in orch.RotationSystem.GetActiveKeys())
                {
                    if (!string.IsNullOrWhiteSpace(key) && !keys.Contains(key))
                        keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// Built from definitions, not orchestrators, so bosses of modes without a running
        /// orchestrator are included. The order follows the definitions and then each mode's boss
        /// list.
        /// </summary>
        List<string> ICombatQuestModule.GetAllBossKeys()
        {
            var keys = new List<string>();
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                foreach (var entry in def.mode.bosses)
                {
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.bossKey) && !keys.Contains(entry.bossKey))
                        keys.Add(entry.bossKey);
                }
            }
            return keys;
        }

        /// <summary>
        /// Takes the highest tier any registered mode grants, compares it with the definition-based
        /// estimate, and never returns less than 1. Example: modes report 0 and 2 and the
        /// definitions give 3, so the result is 3; if everything reports 0, the result is 1.
        /// </summary>
        int ICombatQuestModule.GetMaxAccessibleTier(string playerUid)
        {
            int best = 0;
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    int t = mode.GetPlayerMaxAccessibleTier(playerUid);
                    if (t > best) best = t;
                }
            }

            // Fallback path for definitions that are not wired into active orchestrators.
            int fromDefinitions = GetMaxAccessibleTierFromDefinitions(playerUid);
            if (fromDefinitions > best) best = fromDefinitions;

            return best > 0 ? best : 1;
        }

        /// <summary>
        /// Returns the tier part (Item2) of the first mode mapping that contains the quest. 0 means
        /// no mode knows the quest.
        /// </summary>
        int ICombatQuestModule.GetTierForQuestId(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return 0;

            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                var found = def.mode.FindBossByQuestId(questId);
                if (found.HasValue) return found.Value.Item2;
            }
            return 0;
        }

        /// <summary>
        /// The reputation gate for a quest is the requiredReputation of the rank whose position
        /// matches the quest's tier, after the ranks are sorted by that requirement.
        /// </summary>
        int ICombatQuestModule.GetRequiredReputationForQuestId(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return 0;
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                var found = def.mode.FindBossByQuestId(questId);
                if (!found.HasValue) continue;
                // The rank whose index unlocks this tier gives the reputation gate.
                // Tier N (1-based) → rank[N-1].requiredReputation.
                var ranks = def.mode.ranks;
                if (ranks == null || ranks.Count == 0) continue;
                var sorted = ranks.OrderBy(r => r.requiredReputation).ToList();
                // Example: ranks requiring 500, 0 and 2000 sort to 0, 500, 2000, so a tier-2 quest
                // reads index 1 and returns 500. Tier 0, or a tier beyond the rank count, moves on
                // to the next definition and can end at 0.
                int rankIdx = found.Value.Item2 - 1;
                if (rankIdx < 0 || rankIdx >= sorted.Count) continue;
                return sorted[rankIdx].requiredReputation;
            }
            return 0;
        }

        /// <summary>
        /// True when bossKey names a configured boss and questId is that boss's base quest or one
        /// of its tier quests. A boss entry with the right key but other quests does not end the
        /// search, so a later definition can still match.
        /// </summary>
        bool ICombatQuestModule.IsBossForQuest(string questId, string bossKey)
        {
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(bossKey)) return false;
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                foreach (var entry in def.mode.bosses)
                {
                    if (!string.Equals(entry?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(entry.questId, questId, StringComparison.OrdinalIgnoreCase)) return true;
                    if (entry.tierSet?.tiers != null)
                    {
                        if (entry.tierSet.tiers.Values.Any(tier =>
                            string.Equals(tier?.questId, questId, StringComparison.OrdinalIgnoreCase)))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike IsAmbientBossKey this reads definitions, so it also matches bosses whose mode
        /// never got an orchestrator.
        /// </summary>
        bool ICombatQuestModule.IsModuleTargetId(string targetId)
        {
            if (string.IsNullOrWhiteSpace(targetId)) return false;
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                foreach (var boss in def.mode.bosses)
                {
                    if (string.Equals(boss?.bossKey, targetId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs only on the server. It sends PlayerDamagedBoss to the attacker's orchestrator,
        /// stamps the boss entity with the game hour of the hit and records that hour in the spawn
        /// lifecycle. Damage from non-players, or to a boss whose quest id cannot be resolved,
        /// returns before anything is written.
        /// </summary>
        void ICombatQuestModule.OnBossDamaged(Entity bossEntity, DamageSource damageSource, float damage)
        {
            if (bossEntity?.Api == null || !bossEntity.Api.IsServer()) return;

            // Extract the boss key from the entity's EntityBehaviorQuestTarget.
            var targetBehavior = bossEntity.GetBehavior<EntityBehaviorQuestTarget>();
            if (targetBehavior == null || string.IsNullOrWhiteSpace(targetBehavior.TargetId)) return;

            // Only count damage dealt BY a player.
            Entity causeEntity = damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity;
            // The entity that caused the damage is preferred over the immediate source; the source
            // entity counts only when no cause entity is given. Only a player with a non-blank UID
            // continues.
            if (!(causeEntity is EntityPlayer player)) return;
            var playerUid = player.PlayerUID;
            if (string.IsNullOrWhiteSpace(playerUid)) return;

            var bossKey = targetBehavior.TargetId;
            // The spawn tier read from the entity's watched attributes chooses which tier quest
            // the hit belongs to. 0 means untiered and resolves to the boss's base quest.
            int variant = GetSpawnVariant(bossEntity);
            var questId = ResolveQuestIdForBoss(bossKey, variant);
            if (string.IsNullOrWhiteSpace(questId)) return;

            // The orchestrator is found through the boss key in its mode config. When none owns
            // the key, the event and the lifecycle record are skipped, but the entity timestamp
            // below is still written.
            var activeOrch = GetAmbientOrchestratorForBoss(bossKey);
            // Dispatch PlayerDamagedBoss for the attacking player only.
            activeOrch?.DispatchCombatEvent(playerUid, questId,
                new CombatEvent(CombatEventType.PlayerDamagedBoss, playerUid, damage), bossEntity.EntityId);

            // Record the boss damage timestamp on the entity.
            double hoursNow = bossEntity.World.Calendar.TotalHours;
            // Stored as total in-game hours from the world calendar, not real time. The same value
            // goes to the lifecycle below.
            bossEntity.SetAndMarkDirty("brinevan:bosshunt:lastBossDamageTotalHours", hoursNow);

            // Record in the spawn lifecycle so RecordDeath can compute kill time.
            BossSpawnLifecycle lifecycle = activeOrch?.SpawnLifecycle;
            // The lifecycle keeps the last damage hour per boss key, which RecordDeath uses to
            // work out the kill time.
            lifecycle?.RecordDamage(bossKey, hoursNow);
        }

        /// <summary>
        /// Sends up to three events per hit, all for the hit player. BossDamagedPlayer is always
        /// sent, even at zero damage. BossHitPlayer is sent when damage is positive. AbilityHit is
        /// sent when damage is positive and came through an AbilityDamageSource. Example: a 4-point
        /// ability hit yields all three, and a 0-point hit only the first.
        /// </summary>
        void ICombatQuestModule.OnPlayerDamagedByBoss(IServerPlayer player, float damage, Entity sourceAgent, DamageSource damageSource)
        {
            if (player == null || sourceAgent == null) return;

            var targetBehavior = sourceAgent.GetBehavior<EntityBehaviorQuestTarget>();
            if (targetBehavior == null || string.IsNullOrWhiteSpace(targetBehavior.TargetId)) return;

            var playerUid = player.PlayerUID;
            var bossKey = targetBehavior.TargetId;
            int variant = GetSpawnVariant(sourceAgent);
            var questId = ResolveQuestIdForBoss(bossKey, variant);
            if (string.IsNullOrWhiteSpace(questId)) return;

            var activeOrch = GetAmbientOrchestratorForBoss(bossKey);
            activeOrch?.DispatchCombatEvent(playerUid, questId,
                new CombatEvent(CombatEventType.BossDamagedPlayer, playerUid, damage), sourceAgent.EntityId);

            if (damage > 0f)
            {
                activeOrch?.DispatchCombatEvent(playerUid, questId,
                    new CombatEvent(CombatEventType.BossHitPlayer, playerUid, damage), sourceAgent.EntityId);
            }

            // Ability damage also records the name of the ability that dealt it.
            if (damage > 0f && damageSource is AbilityDamageSource)
            {
                // The ability name is that of the first boss behaviour currently dealing damage,
                // or the word ability when none reports it.
                var ability = ResolveDamagingAbility(sourceAgent);
                activeOrch?.DispatchCombatEvent(playerUid, questId,
                    new CombatEvent(CombatEventType.AbilityHit, playerUid, damage, ability),
                    sourceAgent.EntityId);
            }
        }

        /// <summary>
        /// Subscriber for ShieldChargeLogic.ShieldBlocked. Maps the blocked boss to its quest
        /// and dispatches a ShieldBlock combat event to that boss's orchestrator.
        /// </summary>
        private void OnShieldBlocked(Vintagestory.API.Common.IPlayer player, Vintagestory.API.Common.DamageSource damageSource)
        {
            if (!(player is IServerPlayer serverPlayer)) return;
            if (damageSource == null) return;
            // The attacker is found the same way as in OnBossDamaged. A blocked hit from an entity
            // without a quest-target id, or whose quest cannot be resolved, is ignored.
            var sourceAgent = damageSource.GetCauseEntity() ?? damageSource.SourceEntity;
            var bossBehavior = sourceAgent?.GetBehavior<EntityBehaviorQuestTarget>();
            if (bossBehavior == null || string.IsNullOrWhiteSpace(bossBehavior.TargetId)) return;
            var bossKey = bossBehavior.TargetId;
            int variant = GetSpawnVariant(sourceAgent);
            var questId = ResolveQuestIdForBoss(bossKey, variant);
            if (string.IsNullOrWhiteSpace(questId)) return;

            // Damage is 0 because the block itself is what is counted.
            GetAmbientOrchestratorForBoss(bossKey)?.DispatchCombatEvent(
                serverPlayer.PlayerUID, questId,
                new CombatEvent(CombatEventType.ShieldBlock, serverPlayer.PlayerUID, 0f),
                sourceAgent.EntityId);
        }

        /// <summary>
        /// Returns the smallest remaining time over all orchestrators, in in-game hours. Example:
        /// next rotations at 130 and 150 with the calendar at 124 give 6. It returns 0 when there
        /// are no orchestrators or a rotation is already due.
        /// </summary>
        double ICombatQuestModule.GetHoursUntilRotation()
        {
            double? minHours = null;
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                double nextTime = orch.RotationSystem.GetNextRotationTime();
                double now = sapi?.World?.Calendar?.TotalHours ?? 0;
                // Remaining time is clamped at 0 when the rotation time has already passed.
                double remaining = nextTime > now ? nextTime - now : 0;
                if (!minHours.HasValue || remaining < minHours.Value)
                    minHours = remaining;
            }
            return minHours ?? 0;
        }

        /// <summary>
        /// The first non-blank rank name from any registered mode wins. Only when every mode
        /// returns blank are the definitions consulted through stored reputation.
        /// </summary>
        string ICombatQuestModule.GetRankName(string playerUid)
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    string name = mode.GetPlayerRankName(playerUid);
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            return GetRankNameFromDefinitions(playerUid);
        }

        /// <summary>
        /// A mode value of 0 counts as no answer, so a real zero falls through to the
        /// definition-based read, which also returns 0 when nothing is found. Negative values
        /// likewise never come from the mode loop.
        /// </summary>
        int ICombatQuestModule.GetReputation(string playerUid)
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    int rep = mode.GetPlayerReputation(playerUid);
                    if (rep > 0) return rep;
                }
            }
            return GetReputationFromDefinitions(playerUid);
        }

        /// <summary>
        /// The same first-positive rule as GetReputation: a mode currency of 0 falls through to the
        /// per-definition currency keys.
        /// </summary>
        int ICombatQuestModule.GetCurrency(string playerUid)
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    int cur = mode.GetPlayerCurrency(playerUid);
                    if (cur > 0) return cur;
                }
            }
            return GetCurrencyFromDefinitions(playerUid);
        }

        /// <summary>
        /// One entry per boss entry in every definition, duplicates across definitions included.
        /// The entity code, boss key and HasTiers come from the boss entry itself.
        /// </summary>
        List<(string EntityCode, string BossKey, string QuestId, bool HasTiers)> ICombatQuestModule.GetBossProfileEntries()
        {
            var result = new List<(string, string, string, bool)>();
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                foreach (var boss in def.mode.bosses)
                {
                    if (boss == null) continue;
                    // The tier-1 quest id stands for the boss.
                    result.Add((boss.GetEntityCode(), boss.bossKey, boss.GetQuestId(1), boss.HasTiers));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the highest tier the player has a result for on this boss, together with
        /// that tier's best time in seconds; (0, 0) when there is none.
        /// </summary>
        (int, double) ICombatQuestModule.GetBestResult(string playerUid, string bossKey)
        {
            // Results are stored per tier under the item code bossKey:tier. Among tiers that have
            // a result, the highest tier key wins whatever its time. Its best time is converted
            // from minutes to seconds. Example: results for tiers 1 and 3, with tier 3 at 2.5
            // minutes, give (3, 150).
            var progSys = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            if (progSys == null || string.IsNullOrWhiteSpace(bossKey)) return (0, 0.0);

            int bestTier = 0;
            double bestSecs = 0.0;
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                var boss = def.mode.bosses.Find(b =>
                    string.Equals(b?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
                if (boss?.tierSet?.tiers == null) continue;

                foreach (var tierKvp in boss.tierSet.tiers)
                {
                    var best = progSys.GetBestResult(playerUid, $"{bossKey}:{tierKvp.Key}");
                    if (best == null) continue;
                    if (bestTier == 0 || tierKvp.Key > bestTier)
                    {
                        bestTier = tierKvp.Key;
                        bestSecs = best.bestTimeMinutes * 60.0;
                    }
                }
            }
            return (bestTier, bestSecs);
        }

        /// <summary>Maps a bossKey to the category it belongs to (the encounter's name key or id).</summary>
        string ICombatQuestModule.GetBossCategoryKey(string bossKey)
        {
            // The first definition that contains the boss decides. Its nameKey is used when set,
            // otherwise its encounterId; an unknown boss gives null.
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                if (def.mode.bosses.Exists(b => string.Equals(b?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase)))
                    return !string.IsNullOrWhiteSpace(def.nameKey) ? def.nameKey : def.encounterId;
            }
            return null;
        }

        /// <summary>
        /// Returns per-tier clear rankings for a player × boss pair.
        /// Each entry carries the player's stats plus the rank-1 entry and their own standing.
        /// </summary>
        List<(int Tier, int LifetimeClears, int DeathlessClears, double BestTimeSeconds, int ServerRank, string RecordHolder, double RecordSeconds)>
            ICombatQuestModule.GetTierClears(string playerUid, string bossKey)
        {
            var result = new List<(int, int, int, double, int, string, double)>();
            // Returns one row per tier in which the player has at least one kill. Each row holds
            // the total and deathless kills, the best time in seconds, the player's place among
            // the top ten time records, and the current record holder with their time.
            var progSys = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(isRequired: true);
            if (progSys == null || string.IsNullOrWhiteSpace(bossKey)) return result;

            var seenTiers = new HashSet<int>();
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                var boss = def.mode.bosses.Find(b =>
                    string.Equals(b?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase));
                if (boss?.tierSet?.tiers == null) continue;

                foreach (var tierKvp in boss.tierSet.tiers)
                {
                    // seenTiers keeps a tier that appears under the same boss key in several
                    // definitions from being listed twice. The first definition's entry wins.
                    if (!seenTiers.Add(tierKvp.Key)) continue;
                    var itemCode = $"{bossKey}:{tierKvp.Key}";

                    var best = progSys.GetBestResult(playerUid, itemCode);
                    if (best == null || best.totalKills <= 0) continue;

                    // A best time of 0 or double.MaxValue minutes means no time was recorded and
                    // shows as 0 seconds. Any other value is minutes times 60, so 1.75 minutes
                    // becomes 105 seconds.
                    double bestSecs = best.bestTimeMinutes > 0 && best.bestTimeMinutes < double.MaxValue
                        ? best.bestTimeMinutes * 60.0 : 0.0;

                    var records = progSys.GetGlobalRecords(itemCode, "time", 10);
                    // FindIndex returns -1 when the player is not among the ten records fetched,
                    // so ServerRank is 0 for unranked players and 1-based otherwise.
                    var myRank  = records.FindIndex(r =>
                        string.Equals(r.playerUid, playerUid, StringComparison.OrdinalIgnoreCase)) + 1;
                    var rank1   = records.Count > 0 ? records[0] : null;

                    result.Add((tierKvp.Key,
                        best.totalKills,
                        best.deathlessKills,
                        bestSecs,
                        myRank,
                        rank1?.playerName ?? "",
                        rank1 != null ? rank1.bestTimeMinutes * 60.0 : 0.0));
                }
            }

            // Sorted by tier ascending, so the rows come out in tier order whatever order the tier
            // dictionaries enumerate in.
            result.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return result;
        }

        /// <summary>
        /// The first non-blank modifier key from any registered mode wins; null when no mode has an
        /// active modifier.
        /// </summary>
        string ICombatQuestModule.GetActiveModifierNameKey()
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    string key = mode.GetActiveModifierNameKey();
                    if (!string.IsNullOrWhiteSpace(key)) return key;
                }
            }
            return null;
        }

        // object (not IShopProvider) so ICombatQuestModule stays free of Shop DLL references.
        object ICombatQuestModule.GetShopHandler() => null;

        /// <summary>
        /// A live mode with a non-empty list wins. An empty list counts as no answer, so a roll
        /// stored on the player can still be shown through the attribute fallback.
        /// </summary>
        List<EncounterChallengeConditionStatusEntry> ICombatQuestModule.GetChallengeConditionStatuses(
            string playerUid, string questId)
        {
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    var statuses = mode.GetChallengeConditionStatuses(playerUid, questId);
                    if (statuses != null && statuses.Count > 0) return statuses;
                }
            }
            // Fallback: read from the player's stored challenge attributes.
            return GetChallengeStatusesFromAttributes(playerUid, questId);
        }

        /// <summary>
        /// True only when some registered mode holds a live fight instance for this exact player
        /// and quest pair.
        /// </summary>
        bool ICombatQuestModule.HasActiveFightForQuest(string playerUid, string questId)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return false;
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                    if (mode.HasActiveFightInstance(playerUid, questId)) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the first definition whose mode maps the quest. An unknown quest, or a mode without
        /// the key, gives an empty string; GetLegacyReputationKey follows the same pattern.
        /// </summary>
        string ICombatQuestModule.GetSoloViolationLangKey(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return "";
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                if (def.mode.FindBossByQuestId(questId).HasValue)
                    return def.mode.soloViolationLangKey ?? "";
            }
            return "";
        }

        string ICombatQuestModule.GetLegacyReputationKey(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return "";
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                if (def.mode.FindBossByQuestId(questId).HasValue)
                    return def.mode.legacyReputationKey ?? "";
            }
            return "";
        }

        /// <summary>
        /// A non-positive configured share falls back to 100, as does a blank or unknown quest.
        /// Example: a configured 0 gives 100, and 35 gives 35.
        /// </summary>
        float ICombatQuestModule.GetSoloDamageSharePercent(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return 100f;
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                if (def.mode.FindBossByQuestId(questId).HasValue)
                    return def.mode.soloDamageSharePercent > 0f ? def.mode.soloDamageSharePercent : 100f;
            }
            return 100f;
        }

        /// <summary>
        /// Stops after the first registered mode whose config maps the quest, so only one mode is
        /// soft-reset even if several list the same quest.
        /// </summary>
        void ICombatQuestModule.SoftResetForQuest(string questId, string playerUid)
        {
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(playerUid)) return;
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch == null) continue;
                foreach (var mode in orch.GetRegisteredModes())
                {
                    var modeConfig = mode?.ModeConfig;
                    if (modeConfig == null) continue;
                    if (modeConfig.FindBossByQuestId(questId).HasValue)
                    {
                        mode.SoftResetForQuest(questId, playerUid);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Each orchestrator's mode may store the spawn tier under its own watched-attribute
        /// prefix, with a built-in default when none is configured. The first positive tier found
        /// wins, and the result is 0 when no prefix yields one.
        /// </summary>
        private int GetSpawnVariant(Entity entity)
        {
            if (entity?.WatchedAttributes == null) return 0;
            foreach (var kvp in ambientOrchestrators)
            {
                var mc = kvp.Value?.ModeConfig;
                if (mc == null) continue;
                var prefix = mc.watchedAttributePrefix ?? "brinevan:ambient";
                int v = EncounterAttrWriter.GetSpawnTier(entity, prefix);
                if (v > 0) return v;
            }
            return 0;
        }

        private string ResolveQuestIdForBoss(string bossKey, int variant)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.bosses == null) continue;
                foreach (var boss in def.mode.bosses)
                {
                    if (!string.Equals(boss?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase)) continue;
                    AmbientTierData tier = null;
                    // Example: variant 2 on a boss with tiers 1 to 3 returns tier 2's questId.
                    // Variant 4, or a tier with a blank questId, falls back to the boss's base
                    // questId. When that is blank too, later boss entries with the same key are
                    // tried.
                    if (variant > 0)
                        if (boss.tierSet?.tiers != null && boss.tierSet.tiers.TryGetValue(variant, out tier) && !string.IsNullOrWhiteSpace(tier?.questId))
                            return tier.questId;
                    if (!string.IsNullOrWhiteSpace(boss.questId)) return boss.questId;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first orchestrator whose mode config lists the key. Combat events for a boss
        /// go only to that orchestrator.
        /// </summary>
        private AmbientEncounterOrchestrator GetAmbientOrchestratorForBoss(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return null;
            foreach (var kvp in ambientOrchestrators)
            {
                var orch = kvp.Value;
                if (orch?.ModeConfig?.bosses == null) continue;
                foreach (var boss in orch.ModeConfig.bosses)
                {
                    if (string.Equals(boss?.bossKey, bossKey, StringComparison.OrdinalIgnoreCase)) return orch;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the entity's server-side behaviours for a boss ability that reports
        /// IsDealingDamage and returns its PropertyName. When none does, it returns the generic
        /// name ability, so AbilityHit events always carry a name.
        /// </summary>
        private static string ResolveDamagingAbility(Entity boss)
        {
            var behaviors = boss?.SidedProperties?.Behaviors;
            if (behaviors != null)
            {
                foreach (var b in behaviors)
                {
                    if (b is BossAbilityBase a && a.IsDealingDamage) return a.PropertyName();
                }
            }
            return "ability";
        }

        /// <summary>
        /// First definition in enumeration order whose mode has a progression block; the whole mode
        /// is returned so callers can read its progression keys.
        /// </summary>
        private EncounterModeConfig FindFirstProgressionConfig()
        {
            foreach (var def in definitions.Values)
            {
                if (def?.mode?.progression != null) return def.mode;
            }
            return null;
        }

        /// <summary>
        /// First definition in enumeration order that has any mode, with or without progression.
        /// </summary>
        private EncounterModeConfig FindFirstModeConfig()
        {
            foreach (var def in definitions.Values)
            {
                if (def?.mode != null) return def.mode;
            }
            return null;
        }

        /// <summary>
        /// Create an encounter shop progression source for a given encounter.
        /// Returns null if encounter is not found or does not have a mode + active orchestrator.
        /// </summary>
        public VsQuest.Systems.Shop.IEncounterShopProgression TryCreateEncounterShopProgression(string encounterId)
        {
            // Needs both a loaded definition and a running orchestrator for the id. The
            // orchestrator is used only to pick its first registered mode, which is null when it
            // has none; the source is still created with the definition's mode.
            if (string.IsNullOrWhiteSpace(encounterId) || !definitions.TryGetValue(encounterId, out var def))
                return null;

            var orchestrator = GetAmbientOrchestrator(encounterId);
            if (orchestrator == null)
                return null;

            // Find first registered mode for this orchestrator (or null if none)
            AmbientEncounterMode firstMode = null;
            foreach (var mode in orchestrator.GetRegisteredModes())
            {
                firstMode = mode;
                break; // Just take the first mode
            }

            if (def.mode == null)
                return null;

            return new EncounterShopProgressionSource(sapi, def.mode, firstMode);
        }

        public BossEntityTracker EntityTracker => entityTracker;


        #region IQuestModule Implementation

        /// <summary>
        /// Identifier under which the quest system knows this module; RegisterModule in
        /// StartServerSide passes this instance.
        /// </summary>
        public string ModuleId => "encounterengine";

        /// <summary>Public read-only view of loaded encounter definitions, keyed by encounterId.</summary>
        public IReadOnlyDictionary<string, EncounterDefinition> LoadedDefinitions => definitions;

        /// <summary>
        /// Mod systems with a lower order start earlier. StartServerSide fetches
        /// EncounterStateStore and PlayerProgressionSystem as required systems.
        /// </summary>
        public override double ExecuteOrder() => 0.55;

        /// <summary>Entity behaviour codes of the bosses and encounter mobs, as their PropertyName gives them.</summary>
        private static readonly (string code, Type type)[] BossBehaviorClasses =
        {
            ("bossascension", typeof(EntityBehaviorBossAscension)), ("bossbloodprice", typeof(EntityBehaviorBossBloodPrice)),
            ("bossbonespikes", typeof(EntityBehaviorBossBoneSpikes)), ("bosscocoon", typeof(EntityBehaviorBossCocoon)),
            ("bosscombatmarker", typeof(EntityBehaviorBossCombatMarker)), ("bosscursesong", typeof(EntityBehaviorBossCurseSong)),
            ("bosscursedtouch", typeof(EntityBehaviorBossCursedTouch)), ("bossdesertwall", typeof(EntityBehaviorBossDesertWall)),
            ("bossdesertwindgust", typeof(EntityBehaviorBossDesertWindGust)), ("bossdevouringmaw", typeof(EntityBehaviorBossDevouringMaw)),
            ("bossdunevigil", typeof(EntityBehaviorBossDuneVigil)), ("bossembalmingfog", typeof(EntityBehaviorBossEmbalmingFog)),
            ("bossenrage", typeof(EntityBehaviorBossEnrage)), ("bossfalsevisage", typeof(EntityBehaviorBossFalseVisage)),
            ("bosshornofgatherer", typeof(EntityBehaviorBossHornOfGatherer)), ("bosshuntcombatmarker", typeof(EntityBehaviorBossHuntCombatMarker)),
            ("bossignoreblocks", typeof(EntityBehaviorBossIgnoreBlocks)), ("bosskhetarverdict", typeof(EntityBehaviorBossKhetarVerdict)),
            ("bossmaatscales", typeof(EntityBehaviorBossMaatScales)), ("bossmummification", typeof(EntityBehaviorBossMummification)),
            ("bossnekharphalanx", typeof(EntityBehaviorBossNekharPhalanx)), ("bossniletorrent", typeof(EntityBehaviorBossNileTorrent)),
            ("bossphalanx", typeof(EntityBehaviorBossPhalanx)), ("bosspotionsuppression", typeof(EntityBehaviorBossPotionSuppression)),
            ("bosspridehunt", typeof(EntityBehaviorBossPrideHunt)), ("bossresurrect", typeof(EntityBehaviorBossResurrect)),
            ("bosssandtelekinesis", typeof(EntityBehaviorBossSandTelekinesis)), ("bosssandwhirlpool", typeof(EntityBehaviorBossSandWhirlpool)),
            ("bossandstormveil", typeof(EntityBehaviorBossSandstormVeil)), ("bossscalesbeam", typeof(EntityBehaviorBossScalesBeam)),
            ("bossscarabbrood", typeof(EntityBehaviorBossScarabBrood)), ("bossscorpionvenomspray", typeof(EntityBehaviorBossScorpionVenomSpray)),
            ("bosssolarbeam", typeof(EntityBehaviorBossSolarBeam)), ("bosssolarjudgment", typeof(EntityBehaviorBossSolarJudgment)),
            ("bosssolarprism", typeof(EntityBehaviorBossSolarPrism)), ("bosssolarsweep", typeof(EntityBehaviorBossSolarSweep)),
            ("bosssoulsiphon", typeof(EntityBehaviorBossSoulSiphon)), ("bosswhirlwind", typeof(EntityBehaviorBossWhirlwind)),
            ("questboss", typeof(EntityBehaviorQuestBoss)), ("encounterleash", typeof(EntityBehaviorEncounterLeash)),
            ("scarabhover", typeof(EntityBehaviorScarabHover)), ("scarableap", typeof(EntityBehaviorScarabLeap)),
            ("erraticdart", typeof(EntityBehaviorErraticDart)), ("nightonly", typeof(EntityBehaviorNightOnly)),
        };

        /// <summary>
        /// Runs on both client and server, so entities and blocks that name these behaviour, block
        /// and block-entity classes resolve on both sides.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            // Each code in BossBehaviorClasses is registered exactly as written there, so entity
            // definitions must use those strings to get the matching behaviour.
            foreach (var (code, type) in BossBehaviorClasses) api.RegisterEntityBehaviorClass(code, type);
            api.RegisterBlockClass("BlockEncounterControl", typeof(BlockEncounterControl));
            api.RegisterBlockEntityClass("BlockEntityEncounterControl", typeof(BlockEntityEncounterControl));
            api.RegisterBlockClass("BlockEncounterTrigger", typeof(BlockEncounterTrigger));
            api.RegisterBlockEntityClass("BlockEntityEncounterTrigger", typeof(BlockEntityEncounterTrigger));
            api.RegisterBlockClass("BlockEncounterSpawnPoint", typeof(BlockEncounterSpawnPoint));
            api.RegisterBlockEntityClass("BlockEntityEncounterSpawnPoint", typeof(BlockEntityEncounterSpawnPoint));
            api.RegisterBlockClass("BlockEncounterArenaAnchor", typeof(BlockEncounterArenaAnchor));
            api.RegisterBlockEntityClass("BlockEntityEncounterArenaAnchor", typeof(BlockEntityEncounterArenaAnchor));
        }

        /// <summary>
        /// Order matters. First come the state store and module registration, then the tracker and
        /// lifecycle, the HUD sync, the trigger handler, boss pools, definitions, pity data, saved
        /// runner states, the ambient orchestrators and the quest-accepted subscription. Ticks and
        /// the save hook are added last, so no tick or save sees a half-built system.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            stateStore = sapi.ModLoader.GetModSystem<EncounterStateStore>(true);

            // The quest system is found through QuestSystemCache and may be absent. In that case
            // this module is not registered with it, but everything else still starts.
            var theirSystem = QuestSystemCache.Get(sapi);
            theirSystem?.RegisterModule(this);

            // Subscribe to shield-block events.
            ShieldChargeLogic.ShieldBlocked += OnShieldBlocked;

            // Initialize entity tracker to catch ambient entities on load
            entityTracker = new BossEntityTracker(sapi);
            // The lifecycle is built on the tracker before the tracker starts. Both exist before
            // the trigger handler, the runners and the orchestrators that take them.
            spawnLifecycle = new BossSpawnLifecycle(sapi, entityTracker);
            entityTracker.Start();

            // Wave HUD sync — sends EncounterHudSnapshots to nearby players.
            try
            {
                // The sync calls BuildWaveSnapshot for each player when it sends. OnHudTick
                // decides which players are marked dirty and passes the set it handled that tick.
                hudSync = new EncounterHudSnapshotSync(sapi, "brinevan-encounter-hud", BuildWaveSnapshot, 500);
            }
            catch (Exception ex)
            {
                QuestLog.Error("encounter/combat",
                    "[EncounterRunnerSystem] HUD sync init failed, wave HUD disabled: {0}", ex);
                hudSync = null;
            }

            // Trigger handler
            triggerHandler = new EncounterTriggerHandler(sapi, spawnLifecycle, this);

            // Boss pool registry — must load before encounter configs so mode configs can expand poolKeys.
            bossPoolRegistry = new EncounterBossPoolRegistry(sapi);
            bossPoolRegistry.Load();

            // Definitions must be loaded before pity registration, state restore and ambient init,
            // since all three iterate definitions.
            LoadEncounterConfigs();
            RegisterPityDefinitionsAtStartup();
            // LoadStates checks each saved state against definitions and drops those whose
            // encounter no longer exists.
            LoadStates();

            InitializeAmbientEncounters();
            SubscribeAmbientQuestEvents();

            // Register with the CombatModuleRegistry.
            CombatModuleRegistry.Register(this);

            // Monitoring and HUD ticks.
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 1000);
            // Both listeners fire every 1000 ms. Runner pruning and HUD sync are separate
            // callbacks, and neither does work after disposal.
            hudTickListenerId = sapi.Event.RegisterGameTickListener(OnHudTick, 1000);

            // World saves write runner states, then ambient states, then clear the runners' dirty
            // flags.
            sapi.Event.GameWorldSave += OnWorldSave;
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            base.StartClientSide(capi);
        }

        /// <summary>Force-reload all encounter JSONs into the registry.</summary>
        public void ReloadEncounterDefinitions() => LoadEncounterConfigs();

        /// <summary>
        /// Clears definitions and rebuilds them from the config/encounters assets of all mods. Each
        /// asset is resolved and validated in the validate callback, and assets that fail are
        /// logged and left out. Runners and orchestrators that already exist are not rebuilt here.
        /// </summary>
        private void LoadEncounterConfigs()
        {
            definitions.Clear();
            encounterRegistry = new ModAssetRegistry<string, EncounterDefinition>(
                sapi,
                "config/encounters",
                asset => asset.Value.encounterId,
                MergeStrategy.Override,
                StringComparer.OrdinalIgnoreCase,
                validate: asset =>
                {
                    asset.Value.bossPoolRegistry = bossPoolRegistry; // wire before Resolve so mode expands poolKeys
                    asset.Value.Resolve();
                    return asset.Value.IsValid();
                },
                onInvalid: (asset, ex) => QuestLog.Warning("encounter/combat",
                    "[EncounterRunnerSystem] Failed to resolve or validate encounter '{0}' from mod '{1}': {2}",
                    asset.Value.encounterId, asset.SourceModId, ex));

            // The registry is keyed by encounterId with a case-insensitive comparer, matching the
            // definitions dictionary.
            foreach (var kvp in encounterRegistry.Entries)
            {
                definitions[kvp.Key] = kvp.Value.Value;
                QuestLog.Important("encounter/combat", "[EncounterRunnerSystem] Loaded encounter '{0}' from mod '{1}'.",
                    kvp.Key, kvp.Value.SourceModId);
            }

            // Applied on every load, because the prefix depends on which definitions are loaded.
            WireChallengeConditionNamePrefix();
        }

        /// <summary>
        /// Registers the PitySystem definitions of every encounter mode once at server-start
        /// and loads the progression configs through the last bridge built.
        /// </summary>
        private void RegisterPityDefinitionsAtStartup()
        {
            // Skips everything when the pity system is absent. The progression system is passed in
            // even if it is null.
            var pitySystem = sapi.ModLoader.GetModSystem<Systems.Progression.PitySystem>(true);
            if (pitySystem == null) return;

            var playerProgSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            // One context is shared by all bridges. Its progressive and modifier systems are null,
            // so these bridges are used here only for pity registration and config loading.
            var sharedCtx = new Systems.EncounterEngine.Combat.EncounterProgressionContext(
                progressionSystem: playerProgSys,
                pitySystem:        pitySystem,
                progressiveSystem: null,
                modifierSystem:    null);
            Systems.EncounterEngine.Combat.EncounterProgressionBridge lastBridge = null;
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                var bridge = new Systems.EncounterEngine.Combat.EncounterProgressionBridge(
                    sapi, def.mode, sharedCtx, getActiveModifierKey: null);
                bridge.RegisterPityDefinitions();
                // Only the last bridge is kept. LoadProgressionConfigs is called once on it after
                // the loop, not once per mode, and not at all when no definition has a mode.
                lastBridge = bridge;
            }
            // Pull table-driven progression configs from the just-loaded definitions.
            lastBridge?.LoadProgressionConfigs();
        }

        /// <summary>
        /// Only the first definition in enumeration order with a mode and a non-blank localisation
        /// prefix is used. A prefix p makes the global challenge-name prefix p-challenge-.
        /// </summary>
        private void WireChallengeConditionNamePrefix()
        {
            foreach (var def in definitions.Values)
            {
                if (def?.mode == null) continue;
                var prefix = def.LocalizationPrefix;
                if (string.IsNullOrWhiteSpace(prefix)) continue;
                QuestGiverMessageBuilder.ApplyEncounterChallengeConditionNamePrefix(prefix + "-challenge-");
                return;
            }
        }

        /// <summary>Get all loaded encounter definitions.</summary>
        public IReadOnlyCollection<EncounterDefinition> GetDefinitions() => definitions.Values;

        /// <summary>Find the boss key a quest ID belongs to, using each mode's quest mapping.</summary>
        public string FindBossKeyByQuestId(string questId)
        {
            // Item1 of the mode mapping is the boss key. The first definition whose mode maps the
            // quest wins.
            if (string.IsNullOrWhiteSpace(questId)) return null;
            foreach (var kvp in definitions)
            {
                var def = kvp.Value;
                if (def == null) continue;
                var found = def.mode?.FindBossByQuestId(questId);
                if (found.HasValue) return found.Value.Item1;
            }
            return null;
        }

        /// <summary>Get the encounter definition that owns a given quest id, if any.</summary>
        public EncounterDefinition FindDefinitionByQuestId(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return null;
            foreach (var kvp in definitions)
            {
                var def = kvp.Value;
                if (def == null) continue;
                if (def.mode?.FindBossByQuestId(questId).HasValue == true) return def;
            }
            return null;
        }

        /// <summary>Get an encounter definition by encounter ID.</summary>
        public EncounterDefinition GetDefinition(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId))
            {
                return null;
            }
            return definitions.TryGetValue(encounterId, out var def) ? def : null;
        }

        /// <summary>Get an active runner by encounter ID.</summary>
        public EncounterRunner GetRunner(string encounterId)
        {
            if (string.IsNullOrWhiteSpace(encounterId))
            {
                return null;
            }
            return activeRunners.TryGetValue(encounterId, out var runner) ? runner : null;
        }

        /// <summary>Get the trigger handler for external components.</summary>
        public EncounterTriggerHandler GetTriggerHandler() => triggerHandler;

        /// <summary>Returns the encounter ID a player is currently inside, or null if not in any encounter.</summary>
        public string GetPlayerEncounterId(string playerUid)
        {
            // Returns the id while the runner is active. During cooldown it returns the id only to
            // living online players, so the wave panel stays up for them and disappears for dead
            // or offline ones; otherwise it returns null.
            if (string.IsNullOrWhiteSpace(playerUid)) return null;
            if (!playerEncounterMap.TryGetValue(playerUid, out string encounterId)) return null;
            if (!activeRunners.TryGetValue(encounterId, out var runner) || runner == null) return null;
            if (runner.IsActive) return encounterId;
            // Keep HUD active during cooldown for alive participants so wave panel remains visible.
            var sp = VsQuest.Services.QuestOnlinePlayers.GetByUid(playerUid);
            if (sp?.Entity is not { Alive: true }) return null;
            return runner.IsOnCooldown ? encounterId : null;
        }

        /// <summary>Spectator-mode players cannot participate in encounters.</summary>
        private static bool IsSpectatorPlayer(string playerUid)
        {
            // Offline or unknown players do not count as spectators, so they are kept in
            // participant lists.
            var sp = VsQuest.Services.QuestOnlinePlayers.GetByUid(playerUid);
            return sp?.WorldData?.CurrentGameMode == EnumGameMode.Spectator;
        }

        /// <summary>Returns the rune cooldown multiplier for a player inside an encounter.</summary>
        public float GetRuneCooldownMultiplier(IServerPlayer player)
        {
             // The first runner whose zone contains the player decides. The reduction is clamped
             // to 0..1 and subtracted from 1: 0.25 gives 0.75, 1.5 gives 0, and a negative value
             // gives 1. Outside every runner the multiplier is 1.
             if (player?.Entity?.Pos == null) return 1f;
             var pos = player.Entity.Pos.XYZ;
             int dim = player.Entity.Pos.Dimension;
             
             foreach (var runner in activeRunners.Values)
             {
                if (runner.IsInside(pos, dim))
                {
                    return 1f - Math.Clamp(runner.RuneCooldownReduction, 0f, 1f);
                }
             }
             return 1f;
        }


        /// <summary>Called when a player entity death is detected.</summary>
        public bool TryHandlePlayerDeath(EntityPlayer player)
        {
             // Returns false when the player has no mapping or the mapped runner is gone;
             // otherwise it returns the runner's own answer.
             if (sapi == null || player?.Player == null) return false;
             var playerUid = player.Player.PlayerUID;
             if (string.IsNullOrWhiteSpace(playerUid)) return false;
             
             if (!playerEncounterMap.TryGetValue(playerUid, out string encounterId)) return false;
             if (!activeRunners.TryGetValue(encounterId, out var runner) || runner == null) return false;
             
             return runner.TryHandlePlayerDeath(player);
        }

        /// <summary>Start a new encounter manually.</summary>
        public bool StartEncounter(
            string encounterId,
            BlockPos anchorPos,
            string difficultyId,
            List<string> participantUids)
        {
            // Refuses when the id is unknown or a runner for it already exists, so each encounter
            // id has at most one runner at a time.
            if (string.IsNullOrWhiteSpace(encounterId)) return false;
            if (!definitions.TryGetValue(encounterId, out var def)) return false;
            if (activeRunners.ContainsKey(encounterId)) return false;

            // A null anchor puts the encounter in dimension 0.
            var dim = anchorPos != null ? anchorPos.dimension : 0;

            // Spectator-mode players are not participants.
            if (participantUids != null)
                participantUids = participantUids.Where(uid => !IsSpectatorPlayer(uid)).ToList();

            // The filtered list, not the caller's original, goes to the runner and to the mappings
            // below, so spectators get no mapping and no HUD.
            var runner = new EncounterRunner(sapi, spawnLifecycle, def, anchorPos, dim);
            // The runner is registered before it starts, so the handlers of its "encounter.started"
            // event (the storm) and a HUD build for a marked player already find it. A runner that
            // fails to start is taken out again and disposed, so no player mappings are created for it.
            activeRunners[encounterId] = runner;
            if (!runner.Start(difficultyId, participantUids))
            {
                activeRunners.Remove(encounterId);
                runner.Dispose();
                return false;
            }

            if (participantUids != null)
            {
                foreach (var uid in participantUids)
                {
                    // A participant already mapped to another encounter is moved to this one, and
                    // their HUD is marked so the next sync sends this encounter.
                    playerEncounterMap[uid] = encounterId;
                    hudSync?.MarkDirty(uid);
                }
            }

            return true;
        }

        /// <summary>Abort an encounter manually and clean up.</summary>
        public void AbortEncounter(string encounterId)
        {
            // Mappings are removed and HUD removals sent before Abort. The runner stays in
            // activeRunners until OnTick sees it Idle and CleanupRunner disposes it.
            if (string.IsNullOrWhiteSpace(encounterId)) return;
            if (!activeRunners.TryGetValue(encounterId, out var runner)) return;

            // Clear player mappings before aborting
            if (runner.State.participantUids != null)
            {
                foreach (var uid in runner.State.participantUids)
                {
                    if (playerEncounterMap.Remove(uid))
                        hudSync?.SendRemoval(uid);
                }
            }

            runner.Abort();
        }

        void IQuestModule.Start(ICoreServerAPI sapi)
        {
             // Setup happens in StartServerSide(ICoreServerAPI api).
        }

        /// <summary>
        /// Aborts and disposes every runner, then forgets all runners and mappings. No HUD removal
        /// is sent here, and orchestrators, listeners and the HUD sync are left to Dispose.
        /// </summary>
        void IQuestModule.Stop()
        {
            foreach (var runner in activeRunners.Values)
            {
                runner.Abort();
                runner.Dispose();
            }
            activeRunners.Clear();
            playerEncounterMap.Clear();
        }

        void IQuestModule.OnTick(float dt)
        {
            // Monitoring handled by OnTick(float)
        }

        void IQuestModule.OnWorldSave()
        {
        }

        #endregion

        /// <summary>Per-second runner monitoring — clears stale mappings and removes idle runners.</summary>
        private void OnTick(float dt)
        {
            // Once a second, this drops player mappings of runners that stopped and fully removes
            // runners that became Idle.
            if (disposed) return;

            var toCleanup = new List<string>();

            foreach (var kvp in activeRunners)
            {
                var runner = kvp.Value;
                if (runner == null) continue;

                // Clear the dirty flag
                if (runner.Status == EncounterStatus.Active || runner.State.dirty)
                {
                    if (runner.State.dirty)
                    {
                        runner.State.dirty = false;
                    }
                }

                // Remove player mappings if encounter is no longer active
                if (!runner.IsActive && runner.State.participantUids != null)
                {
                    // Only mappings that still point at this encounter are removed, so a player
                    // who has since joined another encounter keeps that mapping.
                    foreach (var uid in runner.State.participantUids)
                    {
                        if (playerEncounterMap.TryGetValue(uid, out var mappedId)
                            && string.Equals(mappedId, kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            playerEncounterMap.Remove(uid);
                            hudSync?.SendRemoval(uid);
                        }
                    }
                }

                // Cleanup completed runners
                if (runner.Status == EncounterStatus.Idle)
                {
                    // Idle runners are only collected here and cleaned after the loop, because
                    // CleanupRunner removes from activeRunners, which cannot change while it is
                    // being enumerated.
                    toCleanup.Add(kvp.Key);
                }
            }

            foreach (var id in toCleanup)
            {
                CleanupRunner(id);
            }
        }

        /// <summary>Per-second HUD snapshot sync — updates player participant lists and sends packets.</summary>
        private void OnHudTick(float dt)
        {
            // Every second this refreshes the HUD of mapped participants, admits nearby players
            // into active encounters, drops players who left, and evicts stale mappings before
            // handing the tick's players to the sync.
            if (disposed || hudSync == null) return;

            // Holds the players already handled this tick. A player is handled by at most one
            // runner per tick, and the set is passed to ProcessUpdates at the end.
            var seenPlayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kvp in activeRunners)
            {
                var runner = kvp.Value;
                if (runner == null) continue;

                if (runner.State.participantUids == null) continue;

                if (runner.IsActive)
                {
                    // Participants still assigned in playerEncounterMap get a snapshot;
                    // no zone-boundary check here.
                    foreach (var uid in runner.State.participantUids)
                    {
                        // Skip if player is no longer assigned to an encounter
                        if (!playerEncounterMap.ContainsKey(uid)) continue;

                        // Mapped participants are marked every tick while the runner is active, so
                        // their HUD refreshes each second.
                        hudSync?.MarkDirty(uid);
                        seenPlayers.Add(uid);
                    }

                    // --- Discovery Phase ---
                    var def = runner.Definition;
                    // The zone radius defaults to 40 blocks when unset, and the hologram range
                    // defaults to the zone radius. Example: zoneRadius 30 with no hologram range
                    // makes both 30.
                    var searchRange = (def?.zoneRadius > 0)
                        ? def.zoneRadius
                        : 40.0;
                    var holoRange = def?.hologram?.range > 0 ? def.hologram.range : searchRange;

                    var anchorBlockPos = new BlockPos(
                        runner.State.anchorX,
                        runner.State.anchorY,
                        runner.State.anchorZ,
                        runner.State.anchorDim);
                    // Distances are measured from the centre of the anchor block, hence the 0.5
                    // offsets.
                    var anchorCenter = new Vec3d(
                        runner.State.anchorX + 0.5,
                        runner.State.anchorY + 0.5,
                        runner.State.anchorZ + 0.5);
                    int anchorDim = runner.State.anchorDim;
                    // When the anchor lies inside a land claim, membership means being in the same
                    // claim instead of within a distance, and dist2 stays 0.
                    bool useLandClaim = EncounterHudSnapshotBuilder.HasLandClaim(sapi.World, anchorBlockPos);

                    var onlinePlayers = QuestOnlinePlayers.All;
                        foreach (var (sp, entity) in onlinePlayers.GetAliveServerEntities())
                        {
                            // Spectator-mode players must never discover or join encounters.
                            if (sp?.WorldData?.CurrentGameMode == EnumGameMode.Spectator) continue;
                            if (entity.Pos.Dimension != anchorDim) continue;
                            bool insideAnchor;
                            double dist2 = 0.0;
                            if (useLandClaim)
                            {
                                insideAnchor = EncounterHudSnapshotBuilder.IsPlayerInSameLandClaim(sp, sapi.World, anchorBlockPos);
                            }
                            else
                            {
                                var p = entity.Pos;
                                double dx = p.X - anchorCenter.X;
                                double dy = p.Y - anchorCenter.Y;
                                double dz = p.Z - anchorCenter.Z;
                                dist2 = dx * dx + dy * dy + dz * dz;
                                // Inside the hologram range a player sees the HUD. Joining needs
                                // the zone radius checked below, which can be smaller.
                                insideAnchor = dist2 <= holoRange * holoRange;
                            }

                            if (!insideAnchor) continue;

                            var uid = sp.PlayerUID;
                            if (!seenPlayers.Contains(uid))
                            {
                                // Joining compares dist2 with the zone radius. A player inside the
                                // hologram range but outside the zone radius gets HUD updates
                                // without being mapped. A player already mapped to another
                                // encounter is not moved.
                                var insideExitZone = useLandClaim
                                    ? EncounterHudSnapshotBuilder.IsPlayerInSameLandClaim(sp, sapi.World, anchorBlockPos)
                                    : dist2 <= searchRange * searchRange;
                                if (insideExitZone && !playerEncounterMap.ContainsKey(uid))
                                {
                                    playerEncounterMap[uid] = kvp.Key;
                                    if (!runner.State.participantUids.Contains(uid))
                                    {
                                        // BindParticipant runs only for uids newly added to the
                                        // participant list, and a kill counter starting at 0 is
                                        // created if missing.
                                        runner.State.participantUids.Add(uid);
                                        runner.BindParticipant(uid);
                                    }
                                    if (!runner.State.participantKills.ContainsKey(uid))
                                        runner.State.participantKills[uid] = 0;
                                }
                                hudSync?.MarkDirty(uid);
                                seenPlayers.Add(uid);
                            }
                        }

                    // --- Proximity Cleanup Phase ---
                    // Drop players mapped to this encounter who went offline, switched to
                    // spectator mode, changed dimension or left the exit zone. Dead players stay.
                    var toRemove = new List<string>();

                    foreach (var mapEntry in playerEncounterMap)
                    {
                        // Only entries mapped to this runner are checked, so players of other
                        // encounters are left alone.
                        if (!string.Equals(mapEntry.Value, kvp.Key, StringComparison.OrdinalIgnoreCase)) continue;

                        var participantUid = mapEntry.Key;
                        var participantPlayer = VsQuest.Services.QuestOnlinePlayers.GetByUid(participantUid);
                        var participantEntity = participantPlayer?.Entity;

                        // An offline player is dropped from the map but stays in participantUids
                        // and keeps their kills and deaths for the HUD.
                        if (participantEntity == null)
                        {
                            toRemove.Add(participantUid);
                            continue;
                        }

                        if (participantPlayer.WorldData?.CurrentGameMode == EnumGameMode.Spectator)
                        {
                            toRemove.Add(participantUid);
                            runner.State.participantUids?.Remove(participantUid);
                            runner.UnbindParticipant(participantUid);
                            continue;
                        }

                        // Dead players skip the dimension and distance checks, so a death outside
                        // the zone does not remove them. Spectators were already handled above.
                        if (!participantEntity.Alive) continue;

                        if (participantEntity.Pos.Dimension != anchorDim)
                        {
                            toRemove.Add(participantUid);
                            continue;
                        }

                        bool inSameExitZone;
                        if (useLandClaim)
                        {
                            inSameExitZone = EncounterHudSnapshotBuilder.IsPlayerInSameLandClaim(participantPlayer, sapi.World, anchorBlockPos);
                        }
                        else
                        {
                            var cp = participantEntity.Pos;
                            double distX = cp.X - anchorCenter.X;
                            double distY = cp.Y - anchorCenter.Y;
                            double distZ = cp.Z - anchorCenter.Z;
                            // The exit radius is the zone radius plus 2 blocks. Example: a radius
                            // of 40 keeps mapped players up to 42 blocks from the anchor centre
                            // but admits new ones only within 40.
                            inSameExitZone = distX * distX + distY * distY + distZ * distZ <= (searchRange + 2.0) * (searchRange + 2.0);
                        }

                        if (!inSameExitZone)
                            toRemove.Add(participantUid);
                    }

                    // Removal sends a HUD removal and unbinds the participant but leaves them in
                    // participantUids, except spectators, who were taken out above. Removing them
                    // from seenPlayers keeps ProcessUpdates from treating them as handled.
                    foreach (var uid in toRemove)
                    {
                        if (playerEncounterMap.Remove(uid))
                            hudSync?.SendRemoval(uid);
                        seenPlayers.Remove(uid);
                        runner.UnbindParticipant(uid);
                    }
                }
                else
                {
                    // Not active — clear mappings for this encounter
                    foreach (var uid in runner.State.participantUids)
                    {
                        // Only mappings pointing at this encounter are cleared, matching the rule
                        // in OnTick.
                        if (playerEncounterMap.TryGetValue(uid, out var ec) && string.Equals(ec, kvp.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            hudSync?.SendRemoval(uid);
                            playerEncounterMap.Remove(uid);
                        }
                    }
                }
            }

            // Evict players whose mapped runner is no longer active — catches stale entries for
            // players who were not reached by the per-encounter checks above.
            var staleUids = new List<string>();
            // Catches mappings whose runner was removed or has stopped and that none of the runner
            // loops above reached this tick.
            foreach (var kvp in playerEncounterMap)
            {
                if (seenPlayers.Contains(kvp.Key)) continue;
                if (!activeRunners.TryGetValue(kvp.Value, out var mappedRunner) || !mappedRunner.IsActive)
                {
                    staleUids.Add(kvp.Key);
                    hudSync?.SendRemoval(kvp.Key);
                }
            }
            foreach (var uid in staleUids)
                playerEncounterMap.Remove(uid);

            // Runs every tick, even with no runners, with the current elapsed milliseconds and the
            // players handled this tick.
            hudSync.ProcessUpdates(sapi.World.ElapsedMilliseconds, seenPlayers);
        }

        /// <summary>Builds a snapshot with specific wave data for a player.</summary>
        private EncounterHudSnapshot BuildWaveSnapshot(IServerPlayer player)
        {
            // Returns a snapshot flagged remove when the player has no mapping, the runner is gone
            // or incomplete, or it is Idle, so the client drops the wave panel.
            if (player == null) return null;
            var playerUid = player.PlayerUID;
            if (!playerEncounterMap.TryGetValue(playerUid, out var encounterId)) return new EncounterHudSnapshot { encounterId = null, remove = true };

            if (!activeRunners.TryGetValue(encounterId, out var runner) || runner.State == null || runner.Definition == null)
                return new EncounterHudSnapshot { encounterId = null, remove = true };

            if (runner.State.status == EncounterStatus.Idle)
                return new EncounterHudSnapshot { encounterId = null, remove = true };

            var state = runner.State;
            var def = runner.Definition;

            // Compute elapsed/limit time
            long elapsedMs = (long)(sapi.World.ElapsedMilliseconds - runner.EncounterStartMs);
            // The limit is on the same axis as elapsedMs, measured from EncounterStartMs, and 0
            // means no limit. It is chosen in order: preparation countdown, then the no-death
            // timeout, then the difficulty's time limit for non-endless encounters. Example for
            // the timeout: a last mob death 95000 ms after start with a 60 s timeout gives 155000
            // ms, which moves forward with each death.
            long timeLimitMs = 0;

            // Example: a start at 10000 ms with preparation ending at 40000 ms gives a 30000 ms
            // countdown.
            if (state.status == EncounterStatus.Preparing && state.preparationEndMs > 0)
            {
                // Active countdown: elapsedMs counts up to timeLimitMs
                timeLimitMs = state.preparationEndMs - (long)runner.EncounterStartMs;
            }
            else if (def.failureConditions?.noDeathTimeoutSeconds > 0)
            {
                // No-death timeout: timer resets on each death
                timeLimitMs = (state.lastMobDeathMs - (long)runner.EncounterStartMs) +
                              (def.failureConditions.noDeathTimeoutSeconds * 1000L);
            }
            else if (!def.endlessMode && def.difficulties != null)
            {
                // Looked up by dictionary key first, then by each entry's own difficultyId for
                // definitions whose keys differ from the ids. Example: a 15-minute limit becomes
                // 900000 ms.
                if (!def.difficulties.TryGetValue(state.difficultyId, out var diff))
                    diff = def.difficulties.Values.FirstOrDefault(d => d.difficultyId == state.difficultyId);
                if (diff != null && diff.timeLimitMinutes > 0)
                    timeLimitMs = (long)(diff.timeLimitMinutes * 60000L);
            }

            // Count alive mobs
            int aliveCount = 0;
            // Counts only ids that are still loaded and alive, so mobs in unloaded chunks do not
            // show as alive.
            for (int j = 0; j < state.aliveMobEntityIds.Count; j++)
            {
                if (sapi.World.LoadedEntities.TryGetValue(state.aliveMobEntityIds[j], out var e) && e != null && e.Alive)
                    aliveCount++;
            }

            // Primary boss health
            float bossHp = 0f;
            string bossName = null;
            // Health and name are filled only while the boss entity is loaded and alive; otherwise
            // the bar reads 0 with no name.
            if (state.bossSpawned && state.bossEntityId != 0)
            {
                if (sapi.World.LoadedEntities.TryGetValue(state.bossEntityId, out var be) && be != null && be.Alive)
                {
                    bossHp = EncounterHudSnapshotBuilder.GetBossHealthPercent(be);
                    bossName = EncounterHudSnapshotBuilder.GetBossNameForHud(be);
                }
            }

            // Secondary boss health — suppressed when linked-health is active (equal HP contributors
            // must share one bar, not show two independent bars that both look full/identical).
            float secondaryBossHp = 0f;
            string secondaryBossName = null;
            if (state.linkedHealthActive)
            {
                // Linked health — skip the second row.
                secondaryBossHp = 0f;
                secondaryBossName = null;
            }
            else if (state.secondaryBossSpawned && state.secondaryBossEntityId != 0)
            {
                if (sapi.World.LoadedEntities.TryGetValue(state.secondaryBossEntityId, out var sbe) && sbe != null && sbe.Alive)
                {
                    secondaryBossHp = EncounterHudSnapshotBuilder.GetBossHealthPercent(sbe);
                    secondaryBossName = EncounterHudSnapshotBuilder.GetBossNameForHud(sbe);
                }
            }

            // Player entries
            var participants = state.participantUids?.Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
            // Participants are de-duplicated case-insensitively before counting. Offline ones
            // count toward the total but not toward the alive count, and they get no row.
            int aliveParticipants = 0;
            var playerEntries = new List<EncounterHudPlayerEntry>();
            foreach (var pUid in participants)
            {
                var p = QuestOnlinePlayers.GetByUid(pUid);
                bool alive = p?.Entity is { Alive: true };
                if (alive) aliveParticipants++;
                if (p != null)
                {
                    playerEntries.Add(new EncounterHudPlayerEntry
                    {
                        name = p.PlayerName,
                        isAlive = p?.Entity?.Alive ?? false,
                        kills = state.participantKills?.TryGetValue(pUid, out var k) == true ? k : 0,
                        deaths = state.participantDeaths?.TryGetValue(pUid, out var d) == true ? d : 0,
                        secondChanceUsed = (state.secondChanceUids != null && state.secondChanceUids.Exists(s => s.Equals(pUid, StringComparison.OrdinalIgnoreCase)))
                    });
                }
            }

            // The storm intensity is derived from the definition and the current state by the
            // shared helper and sent as is.
            var stormIntensity = EncounterDefinitionHelpers.ComputeStormIntensity(def, state);

            // Cooldown remaining in ms — only meaningful when status == Cooldown.
            long cooldownRemainingMs = 0;
            // Clamped at 0, so a cooldown that has just ended never shows negative time.
            if (state.status == EncounterStatus.Cooldown && state.cooldownEndRealMs > 0)
            {
                cooldownRemainingMs = state.cooldownEndRealMs - sapi.World.ElapsedMilliseconds;
                if (cooldownRemainingMs < 0) cooldownRemainingMs = 0;
            }

            // survivalSeconds is cast to long before being multiplied, so any fractional seconds
            // are dropped from survivalMs.
            return new EncounterHudSnapshot
            {
                encounterId = def.encounterId,
                status = (int)state.status,
                passive = false,
                currentWave = state.currentWaveIndex,
                totalWaves = state.totalWaves,
                difficultyId = state.difficultyId,
                elapsedMs = elapsedMs,
                timeLimitMs = timeLimitMs,
                aliveMobCount = aliveCount,
                totalMobCount = state.totalMobsInWave,
                killedMobCount = state.killedMobsCount,
                bossWave = state.bossSpawned,
                bossHealthPercent = bossHp,
                bossName = bossName,
                secondaryBossWave = state.secondaryBossSpawned && !state.linkedHealthActive,
                secondaryBossHealthPercent = secondaryBossHp,
                secondaryBossName = secondaryBossName,
                aliveParticipants = aliveParticipants,
                totalParticipants = participants.Count,
                bestWave = state.bestWaveReached,
                survivalMs = (long)state.survivalSeconds * 1000,
                stormIntensity = stormIntensity,
                cooldownRemainingMs = cooldownRemainingMs,
                playerEntries = playerEntries
            };
        }
        /// <summary>
        /// Fully retires a runner: it removes every participant's mapping with a HUD removal, tells
        /// the hologram to clear, disposes the runner and forgets it.
        /// </summary>
        private void CleanupRunner(string encounterId)
        {
            if (!activeRunners.TryGetValue(encounterId, out var runner)) return;

            // Clear player mappings
            var state = runner.State;
            if (state.participantUids != null)
            {
                foreach (var uid in state.participantUids)
                {
                    playerEncounterMap.Remove(uid);
                    hudSync?.SendRemoval(uid);
                }
            }

            // Send remove to hologram
            var anchorPos = new BlockPos(state.anchorX, state.anchorY, state.anchorZ, state.anchorDim);
            // The hologram is cleared through the control block entity at the anchor, if that
            // block entity is still there and has a mode.
            var anchorBe = sapi.World.BlockAccessor.GetBlockEntity(anchorPos) as BlockEntityEncounterControl;
            anchorBe?.Mode?.OnSnapshotUpdate(new EncounterHudSnapshot { remove = true });

            // Disposed before it leaves activeRunners. Callers pass ids gathered outside any
            // enumeration, so the removal is allowed.
            runner.Dispose();
            activeRunners.Remove(encounterId);

            // Clear persisted state
            ClearSavedState(encounterId);
        }

        /// <summary>World save handler.</summary>
        private void OnWorldSave()
        {
            // Save current encounter state
            SaveStates();

            // Save ambient/boss-hunt orchestrator states as well
            SaveAmbientStates();

            // Clear the dirty flags of the saved states
            foreach (var runner in activeRunners.Values)
            {
                if (runner?.State?.dirty == true)
                {
                    runner.State.dirty = false;
                }
            }
        }

        /// <summary>Cleanup on server dispose — unregisters listeners and disposes runners and orchestrators.</summary>
        public override void Dispose()
        {
            // Runs at most once thanks to the flag. The flag is set first, so deferred join
            // callbacks, quest events and ticks already queued return early.
            if (disposed) return; // Re-entrant guard: Stop() + Dispose() can race
            disposed = true;

            // A static event, so the handler must be removed here or the delegate would keep
            // calling into this disposed instance.
            ShieldChargeLogic.ShieldBlocked -= OnShieldBlocked;

            // Unregister tick and save listeners
            if (sapi != null)
            {
                if (tickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(tickListenerId);
                    tickListenerId = 0;
                }
                if (hudTickListenerId != 0)
                {
                    sapi.Event.UnregisterGameTickListener(hudTickListenerId);
                    hudTickListenerId = 0;
                }
                sapi.Event.GameWorldSave -= OnWorldSave;
            }

            // Dispose all active runners
            foreach (var runner in activeRunners.Values)
            {
                runner?.Dispose();
            }
            // Runners are disposed without Abort here, unlike IQuestModule.Stop, and no HUD
            // removals are sent.
            activeRunners.Clear();
            playerEncounterMap.Clear();

            // Unsub quest-accepted subscription
            ambientQuestAcceptedSub?.Dispose();
            ambientQuestAcceptedSub = null;

            // Unregister CombatModuleRegistry entry
            CombatModuleRegistry.Unregister(this);

            // Dispose ambient/boss-hunt orchestrators
            DisposeAmbientEncounters();

            // Dispose HUD sync
            hudSync?.Dispose();

            // Stop entity tracker
            entityTracker?.Stop();

            // Dispose trigger handler
            triggerHandler?.Dispose();
            // Cleared so a later reference does not reach the disposed handler.
            triggerHandler = null;

            // Call base disposal
            base.Dispose();
        }

        // ── State Persistence ──────────────────────────────────────────────
        // State store persistence key.
        private const string RunnerStatesKey = "encounterengine.runner-states";
        // Pre-migration SaveGameData key, read as a fallback in LoadStates.
        private const string LegacySaveKey    = "encounterengine.states";

        /// <summary>Persist encounter states. Called on server save.</summary>
        private void SaveStates()
        {
            // Writes every runner's state, whatever its status, as one object under
            // RunnerStatesKey. A failure is logged and the previous stored value is kept.
            if (sapi == null || stateStore == null) return;
            try
            {
                // The list is rebuilt from scratch each save, so a runner removed since the last
                // save is no longer stored.
                var saveData = new EncounterEngineSaveState { states = new List<EncounterState>() };

                foreach (var kvp in activeRunners)
                {
                    if (kvp.Value?.State == null) continue;
                    // Save all states; RestoreRunner decides what can be resumed
                    saveData.states.Add(kvp.Value.State);
                }

                stateStore.Set(RunnerStatesKey, saveData);
            }
            catch (Exception e)
            {
                QuestLog.Warning("encounter/combat", "[EncounterRunnerSystem.State] Failed to save states: {0}", e);
            }
        }

        /// <summary>Load and restore encounter states from world save data.</summary>
        private void LoadStates()
        {
            // Runs during StartServerSide after definitions are loaded. States with a blank id, or
            // for an encounter no longer defined, are skipped; any exception abandons the
            // remaining states and is logged.
            if (sapi == null) return;
            try
            {
                var saveData = stateStore?.Get<EncounterEngineSaveState>(RunnerStatesKey, null);

                // Migration: older saves wrote to SaveGameData directly under the legacy key.
                // Read once and transfer to the store; next save persists under the new key.
                if (saveData == null)
                {
                    saveData = sapi.WorldManager.SaveGame.GetData<EncounterEngineSaveState>(
                        LegacySaveKey,
                        null);
                    if (saveData != null)
                        stateStore?.Set(RunnerStatesKey, saveData);
                }

                // Nothing to restore when neither store has states.
                if (saveData?.states == null || saveData.states.Count == 0) return;

                foreach (var state in saveData.states)
                {
                    if (state == null || string.IsNullOrWhiteSpace(state.encounterId)) continue;

                    // Skip if encounter definition no longer exists
                    if (!definitions.TryGetValue(state.encounterId, out var def) || def == null) continue;

                    // Restore the runner
                    RestoreRunner(def, state);
                }
            }
            catch (Exception e)
            {
                QuestLog.Warning("encounter/combat", "[EncounterRunnerSystem.State] Failed to load states: {0}", e);
            }
        }

        /// <summary>Restore an encounter from saved state.</summary>
        private void RestoreRunner(EncounterDefinition def, EncounterState state)
        {
            // Idle states are dropped. Active and Preparing states are discarded with their
            // entities despawned, and any other status is rebuilt into a runner.
            if (state.status == EncounterStatus.Idle) return;

            // Persisted Preparing/Active encounters cannot be safely resumed after a server restart:
            // their leftover entities are despawned instead.
            if (state.status == EncounterStatus.Active || state.status == EncounterStatus.Preparing)
            {
                QuestLog.Important("encounter/combat",
                    "[EncounterRunnerSystem.State] Discarded non-resumable encounter '{0}' status={1} after restart.",
                    def.encounterId, state.status);
                // Entities that are already loaded are despawned right away.
                DespawnSavedEncounterMobs(state);
                // At the start they have not loaded yet (they load with their chunks): each goes once it has.
                var savedMobs = new HashSet<long>(state.aliveMobEntityIds.Concat(state.corpseEntityIds)) { state.bossEntityId, state.secondaryBossEntityId };
                sapi.Event.OnEntityLoaded += e => { if (savedMobs.Contains(e.EntityId)) sapi.Event.RegisterCallback(_ => DespawnSavedEncounterMobs(state), 0); };
                return;
            }

            // Only cooldown states can be safely resumed after restart.
            try
            {
                var anchorPos = new BlockPos(state.anchorX, state.anchorY, state.anchorZ, state.anchorDim);
                // The dimension comes from the saved anchor, the same value the BlockPos above
                // carries.
                var runner = new EncounterRunner(sapi, spawnLifecycle, def, anchorPos, state.anchorDim);
                runner.RestoreState(state);
                // Registered under the definition's id with its participants mapped again, so
                // OnTick and the HUD tick treat it like a runner started this session.
                activeRunners[def.encounterId] = runner;

                // Re-register player mappings
                if (state.participantUids != null)
                {
                    foreach (var uid in state.participantUids)
                    {
                        playerEncounterMap[uid] = def.encounterId;
                    }
                }

                QuestLog.Important("encounter/combat", 
                    "[EncounterRunnerSystem.State] Restored encounter '{0}' status={1} wave={2}",
                    def.encounterId, state.status, state.currentWaveIndex);
            }
            catch (Exception e)
            {
                QuestLog.Warning("encounter/combat", 
                    "[EncounterRunnerSystem.State] Failed to restore runner for '{0}': {1}",
                    def.encounterId, e);
            }
        }

        private void ClearSavedState(string encounterId)
        {
        }

        /// <summary>
        /// Alive mobs and both bosses are despawned whether alive or dead; corpses only when they
        /// are really dead. Ids of 0 are skipped in TryDespawnEncounterEntity.
        /// </summary>
        private void DespawnSavedEncounterMobs(EncounterState state)
        {
            if (sapi?.World == null) return;
            try
            {
                foreach (var entityId in state.aliveMobEntityIds)
                    TryDespawnEncounterEntity(entityId);

                TryDespawnEncounterEntity(state.bossEntityId);
                TryDespawnEncounterEntity(state.secondaryBossEntityId);

                foreach (var entityId in state.corpseEntityIds)
                    TryDespawnEncounterEntity(entityId, onlyDead: true);
            }
            catch (Exception e)
            {
                QuestLog.Debug("encounter/combat", "[EncounterRunnerSystem.State] Failed to despawn saved mobs: {0}", e);
            }
        }

        private void TryDespawnEncounterEntity(long entityId, bool onlyDead = false)
        {
            // An id of 0 marks an unused slot, such as a boss that never spawned.
            if (entityId == 0) return;
            try
            {
                if (!sapi.World.LoadedEntities.TryGetValue(entityId, out var entity) || entity == null)
                    return;
                if (onlyDead && entity.Alive)
                    return;

                // Living entities are despawned with reason Removed and dead ones with reason
                // Unload.
                var reason = entity.Alive ? EnumDespawnReason.Removed : EnumDespawnReason.Unload;
                sapi.World.DespawnEntity(entity, new EntityDespawnData { Reason = reason });
            }
            catch (Exception e)
            {
                QuestLog.Warning("encounter/combat", "[EncounterRunnerSystem] Failed to despawn entity {0}: {1}", entityId, e);
            }
        }

        // --- AMBIENT QUEST EVENTS ---

        /// <summary>
        /// Subscribes to quest.accepted, replacing any previous subscription.
        /// </summary>
        private void SubscribeAmbientQuestEvents()
        {
            // Disposing first means calling this again never leaves two handlers running.
            ambientQuestAcceptedSub?.Dispose();
            ambientQuestAcceptedSub = QuestEvents.Subscribe<QuestEvent>("quest.accepted", OnAmbientQuestAccepted);
        }

        /// <summary>
        /// Fires when a player accepts any quest. If the quest belongs to an ambient encounter
        /// mode and the player has no rolled challenges for it yet, roll them now and send
        /// the player an active-quest update.
        /// </summary>
        private void OnAmbientQuestAccepted(Events.QuestEvent ev)
        {
            // Ignored after disposal, for events with a blank player or quest, and when the player
            // is not online.
            if (disposed || ev == null) return;
            if (string.IsNullOrWhiteSpace(ev.PlayerUid) || string.IsNullOrWhiteSpace(ev.QuestId)) return;

            var player = VsQuest.Services.QuestOnlinePlayers.GetByUid(ev.PlayerUid);
            if (player == null) return;

            try
            {
                foreach (var kvp in ambientOrchestrators)
                {
                    var mc = kvp.Value?.ModeConfig;
                    if (mc?.bosses == null) continue;

                    var found = mc.FindBossByQuestId(ev.QuestId);
                    if (!found.HasValue) continue;

                    // The attribute prefix comes from the mode config, so each mode keeps its
                    // rolled challenges under its own attribute keys.
                    var attrPrefix = Systems.EncounterEngine.Combat.EncounterChallengeAttributeStore.AttrPrefix(mc);

                    // If the player already has a roll for this questId, preserve it.
                    var existingRolled = Systems.EncounterEngine.Combat.EncounterChallengeAttributeStore.GetRolledChallenges(
                        player, attrPrefix, ev.QuestId);
                    // An existing roll ends the search without rerolling, so accepting the same
                    // quest again keeps the same challenges.
                    if (existingRolled.Count > 0)
                        break;

                    // Roll the slot's challenge for this specific quest and persist it
                    // keyed by questId.
                    Systems.EncounterEngine.Combat.EncounterChallengeAttributeStore.RollForQuest(
                        sapi, mc, player, ev.QuestId, found.Value.Item2, found.Value.Item1);
                    // The player is sent an active-quest update only when a new roll was made.
                    QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
                    // Only the first mode that maps the quest is handled, even if other
                    // orchestrators also list it.
                    break;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat",
                    "[EncounterRunnerSystem] OnAmbientQuestAccepted failed for questId='{0}' playerUid='{1}': {2}",
                    ev.QuestId, ev.PlayerUid, ex);
            }
        }

        /// <summary>Lazy cache lookup for <see cref="sharedChallengeDefs"/>.</summary>
        private Dictionary<string, VsQuest.Systems.Combat.ChallengeDefinition> GetSharedChallengeDefs()
        {
            // Loaded on first use and kept for the life of this system, so every status request
            // after the first reuses the same dictionary.
            if (sharedChallengeDefs == null)
                sharedChallengeDefs = Systems.EncounterEngine.Combat.EncounterChallengeAttributeStore.LoadAllChallengeDefinitions(sapi);
            return sharedChallengeDefs;
        }

        // --- DEFINITIONS FALLBACK (no-orchestrator path) ---

        private int GetReputationFromDefinitions(string playerUid)
        {
            // The first definition with a reputation key whose stored reputation is positive
            // decides. Zero or a missing key moves on, ending at 0.
            if (string.IsNullOrWhiteSpace(playerUid)) return 0;
            foreach (var def in definitions.Values)
            {
                var mode = def?.mode;
                string repKey = mode?.progression?.reputationKey;
                if (string.IsNullOrWhiteSpace(repKey)) continue;
                int rep = ReadReputation(playerUid, repKey, mode.legacyReputationKey);
                if (rep > 0) return rep;
            }
            return 0;
        }

        /// <summary>
        /// Read reputation for a player, preferring the ReputationSystem store and falling back to
        /// the legacy store when the player is offline.
        /// See EncounterProgressionBridge.SyncLegacyReputationOnce for the migration logic.
        /// </summary>
        private int ReadReputation(string playerUid, string repKey, string legacyKey)
        {
            // Online players are first synced from the legacy store, then read from the reputation
            // system's NPC scope under repKey.
            var weSys     = sapi?.ModLoader?.GetModSystem<ReputationSystem>(true);
            var legacySys = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            var player    = VsQuest.Services.QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity != null && weSys != null)
            {
                VsQuest.Systems.EncounterEngine.Combat.EncounterProgressionBridge.SyncLegacyReputationOnce(
                    player, repKey, legacyKey, weSys, legacySys);
                return weSys.GetReputationValue(player, ReputationScope.Npc, repKey);
            }
            // Player offline — read the legacy store directly.
            int apiRep    = legacySys?.GetReputation(playerUid, repKey) ?? 0;
            // An offline player gets the larger of the two stored values. Example: 300 under
            // repKey and 450 under the legacy key give 450. A blank legacy key counts as 0.
            int legacyRep = string.IsNullOrWhiteSpace(legacyKey) ? 0
                          : (legacySys?.GetReputation(playerUid, legacyKey) ?? 0);
            return Math.Max(apiRep, legacyRep);
        }

        private int GetMaxAccessibleTierFromDefinitions(string playerUid)
        {
            int best = 0;
            foreach (var def in definitions.Values)
            {
                var mode = def?.mode;
                var ranks = mode?.ranks;
                // Needs at least two ranks, since with fewer every player would be tier 1 and add
                // nothing over the caller's floor of 1.
                if (ranks == null || ranks.Count < 2) continue;

                string repKey = mode.progression?.reputationKey;
                if (string.IsNullOrWhiteSpace(repKey)) continue;

                int rep = ReadReputation(playerUid, repKey, mode.legacyReputationKey);

                var sorted = ranks.OrderBy(r => r.requiredReputation).ToList();
                // Ranks are sorted by requirement and only the first three matter. Example:
                // requirements 0, 500 and 2000 with reputation 600 give tier 2, and 2000 or more
                // gives tier 3.
                int tier = (sorted.Count >= 3 && rep >= sorted[2].requiredReputation) ? 3
                         : (sorted.Count >= 2 && rep >= sorted[1].requiredReputation) ? 2
                         : 1;

                if (tier > best) best = tier;
            }
            return best;
        }

        private string GetRankNameFromDefinitions(string playerUid)
        {
            // Reputation is read through ReadReputation and turned into a rank name by the
            // progression system. The first non-blank name wins, and the result is an empty string
            // when none is found.
            var progress = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            foreach (var def in definitions.Values)
            {
                var mode = def?.mode;
                var ranks = mode?.ranks;
                if (ranks == null || ranks.Count == 0) continue;

                string repKey = mode.progression?.reputationKey;
                if (string.IsNullOrWhiteSpace(repKey)) continue;

                int rep = ReadReputation(playerUid, repKey, mode.legacyReputationKey);

                string rank = progress?.GetRankName(rep, ranks);
                if (!string.IsNullOrWhiteSpace(rank)) return rank;
            }
            return "";
        }

        private int GetCurrencyFromDefinitions(string playerUid)
        {
            // Without the progression system the result is 0. Otherwise the first currency key
            // holding a positive amount decides.
            var progress = sapi?.ModLoader?.GetModSystem<PlayerProgressionSystem>(true);
            if (progress == null) return 0;

            foreach (var def in definitions.Values)
            {
                string currKey = def?.mode?.progression?.currencyKey;
                if (string.IsNullOrWhiteSpace(currKey)) continue;
                int curr = progress.GetCurrency(playerUid, currKey);
                if (curr > 0) return curr;
            }
            return 0;
        }

        private List<EncounterChallengeConditionStatusEntry> GetChallengeStatusesFromAttributes(
            string playerUid, string questId)
        {
            // An offline player gets an empty list. Otherwise the statuses are built from the
            // rolled challenges stored on the player for this quest, using the shared challenge
            // definitions.
            var player = VsQuest.Services.QuestOnlinePlayers.GetByUid(playerUid);
            if (player == null) return new List<EncounterChallengeConditionStatusEntry>();

            // Walk all configured ambient encounter modes and return the first that
            // contains the requested questId. Roll state is player-scoped (keyed by questId).
            foreach (var kvp in ambientOrchestrators)
            {
                var mc = kvp.Value?.ModeConfig;
                if (mc?.bosses == null) continue;
                if (!mc.FindBossByQuestId(questId).HasValue) continue;

                return Systems.EncounterEngine.Combat.EncounterChallengeAttributeStore.BuildStatusEntries(
                    mc, GetSharedChallengeDefs(), player, questId);
            }
            return new List<EncounterChallengeConditionStatusEntry>();
        }
    }
}
