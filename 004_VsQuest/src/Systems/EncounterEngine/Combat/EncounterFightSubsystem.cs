/*
 * Runs the challenge side of an encounter's boss fights on the server. It keeps one fight instance
 * per quest and player and tracks which rolled challenges each player passes or fails. When a boss
 * dies it produces a recap, achievements, a best-result record and a quest objective check.
 * Challenge definitions load lazily through TryInitializeChallenges, and only once a challenge
 * manager exists does HasChallenges turn true, which most entry points require. Fight state is
 * saved to and restored from the player's watched attributes under a prefix taken from the mode
 * config, so fights survive reconnects and restarts. Ticks evaluate challenges, persist changed
 * instances, apply the healing modifier and track which players are within HUD range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VsQuest;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Achievements;
using VsQuest.Entities.Behavior;
using VsQuest.Hud;
using VsQuest.Services;
using VsQuest.Systems.Combat;
using VsQuest.Systems.Modifiers;

namespace VsQuest.Systems.EncounterEngine.Combat
{
        /// <summary>
        /// Holds the fight state for one encounter control block entity. Fight instances are looked
        /// up by quest id and player UID, and by boss key or quest id when a boss dies.
        /// </summary>
        public class EncounterFightSubsystem
        {
                private const string RolledChallengesAttrKey = "rolledChallenges";
                /// <summary>
                /// Key fragments for watched attributes. Saved keys take the form
                /// prefix:fragment:questId, so with the default prefix and quest q1 the statuses
                /// live under brinevan:ambient:challengeStatuses:q1.
                /// </summary>
                private const string ChallengeStatusesAttrKey = "challengeStatuses";
                private const string FightSessionAttrKey = "fightSession";
                /// <summary>
                /// Stored as a bool inside the fight-session tree rather than under a key of its
                /// own.
                /// </summary>
                private const string SoftResettedAttrKey = "softResetted";
                /// <summary>
                /// World elapsed-milliseconds time of the last load attempt made by
                /// TryInitializeChallenges. Used with the retry interval to throttle reloads while
                /// no definitions exist.
                /// </summary>
                private long lastChallengeLoadAttemptMs;
                private const long ChallengeLoadRetryIntervalMs = 5000;
                private readonly ICoreServerAPI sapi;
                private readonly BlockEntityEncounterControl host;
                private readonly EncounterModeConfig modeConfig;
                /// <summary>
                /// May be null from the start, and DisposeHud sets it to null, so each use of it is
                /// null-checked.
                /// </summary>
                private EncounterHudSnapshotSync hudSync;

                /// <summary>
                /// Created together with challengeManager once at least one definition loads. It is
                /// null before that and after Dispose or a reinitialization.
                /// </summary>
                private EncounterFightInstanceManager fightInstances;
                /// <summary>
                /// Its presence alone decides HasChallenges.
                /// </summary>
                private EncounterChallengeManager challengeManager;
                /// <summary>
                /// Built once by InitializeQuestLifecycleBridge and released by
                /// DisposeQuestLifecycleBridge.
                /// </summary>
                private EncounterQuestLifecycleBridge questLifecycleBridge;
                /// <summary>
                /// Definitions keyed by challenge type. GetChallengeConditionStatuses reads display
                /// name keys from here.
                /// </summary>
                private Dictionary<string, ChallengeDefinition> challengeDefs;
                /// <summary>
                /// The encounter tier that restores, soft resets, HUD data and the lifecycle
                /// bridge's variant filter are limited to. It starts at 1 until Initialize or
                /// TryInitializeChallenges sets it.
                /// </summary>
                private int currentTier = 1;
                /// <summary>
                /// Set once TryInitializeChallenges has run its setup, even when that setup threw.
                /// Dispose and ReinitializeChallengesAndHud clear it so setup can run again.
                /// </summary>
                private bool initialized;
                /// <summary>
                /// An extra HUD-dirty callback, invoked next to hudSync by the lifecycle bridge
                /// callbacks for HUD removals and refreshes.
                /// </summary>
                internal Action<string> markHudDirtyExternal;

                /// <summary>
                /// Optional. When it and ActiveModifierKey are both set, the shard multiplier, the
                /// healing multiplier and the HUD modifier name come from it.
                /// </summary>
                public TemporaryModifierSystem ModifierSystem { get; set; }
                public string ActiveModifierKey { get; set; }

                /// <summary>
                /// Loads every challenge definition and, when there is at least one, builds a fresh
                /// fight instance manager and a challenge manager over it. With no mode config, no
                /// server API or no definitions, the managers are left as they were.
                /// </summary>
                private void LoadChallengeDefinitions()
                {
                        if (modeConfig == null || sapi == null) return;
                        challengeDefs = LoadAllChallengeDefinitions(sapi);
                        if (challengeDefs.Count == 0) return;
                        // A new manager starts empty, so instances held by a previous one are no
                        // longer reachable from this class.
                        fightInstances = new EncounterFightInstanceManager(sapi);
                        challengeManager = new EncounterChallengeManager(
                                sapi, fightInstances, challengeDefs, modeConfig);
                }

                private static Dictionary<string, ChallengeDefinition> LoadAllChallengeDefinitions(ICoreServerAPI sapi)
                {
                        return EncounterChallengeAttributeStore.LoadAllChallengeDefinitions(sapi);
                }

                /// <summary>
                /// Builds the bridge that reacts to quest lifecycle events and subscribes it. It
                /// needs fightInstances, so it does nothing until definitions have loaded, and it
                /// builds only one bridge until DisposeQuestLifecycleBridge clears it.
                /// </summary>
                private void InitializeQuestLifecycleBridge()
                {
                        if (sapi == null || modeConfig == null || fightInstances == null) return;
                        if (questLifecycleBridge != null) return;

                        // Falls back to a fixed prefix when the mode config sets none.
                        // SaveFightInstanceState and LoadFightInstanceState use the same fallback,
                        // so their keys agree.
                        string watchedAttrPrefix = modeConfig.watchedAttributePrefix ?? "brinevan:ambient";
                        // The bridge receives the encounter definition as it is at this moment,
                        // plus callbacks into this class. They cover boss lookup by key and by
                        // quest id; rolling, reading and clearing rolled challenges; HUD removal
                        // and refresh for both hudSync and markHudDirtyExternal; a filter that
                        // accepts only the current tier; and state saving.
                        questLifecycleBridge = new EncounterQuestLifecycleBridge(
                                sapi,
                                host?.GetEncounterDefinition(),
                                fightInstances,
                                challengeManager,
                                watchedAttrPrefix,
                                bossKey => modeConfig.FindBoss(bossKey),
                                questId => modeConfig.FindBossByQuestId(questId),
                                (player, questId, variant, bossKey) => RollChallengesForPlayer(player, questId, variant, bossKey),
                                (playerUid, questId) => GetRolledChallenges(playerUid, questId),
                                (playerUid, questId) => ClearRolledChallenges(playerUid, questId),
                                (playerUid, questId) => { hudSync?.SendRemoval(playerUid); markHudDirtyExternal?.Invoke(playerUid); },
                                variant => variant == currentTier,
                                playerUid => { hudSync?.MarkDirty(playerUid); markHudDirtyExternal?.Invoke(playerUid); },
                                (player, instance) => SaveFightInstanceState(player, instance));
                        // Only after this call does the bridge start receiving events.
                        questLifecycleBridge.Subscribe();
                }

                /// <summary>
                /// Finishes setup for a tier. It loads definitions if the challenge manager is
                /// missing, then wires the HUD and the lifecycle bridge and restores every online
                /// player's fights. Later calls return at once until initialized is cleared.
                /// </summary>
                public void TryInitializeChallenges(int tier)
                {
                        if (initialized) return;
                        // The tier is recorded even when the call returns early below, so later
                        // restores and filters already use it.
                        currentTier = tier;

                        if (!HasChallenges)
                        {
                                // A missing world counts as time 0.
                                long now = sapi?.World?.ElapsedMilliseconds ?? 0;
                                // Throttles loading while no definitions exist. After a failed
                                // attempt at 12000 ms, a call at 15000 ms returns (3000 < 5000),
                                // and a call at 17000 ms tries again.
                                if (now - lastChallengeLoadAttemptMs < ChallengeLoadRetryIntervalMs)
                                        return;
                                lastChallengeLoadAttemptMs = now;

                                LoadChallengeDefinitions();
                                // Leaves initialized false, so a later call can retry once the
                                // interval has passed.
                                if (!HasChallenges)
                                        return; // No enabled definitions — no challenge system
                        }

                        InitializeHud();
                        // Needs the managers created by the load above, so it runs only after the
                        // HasChallenges check has passed.
                        InitializeQuestLifecycleBridge();
                        try
                        {
                                QuestLog.Important("encounter/combat", "[EncounterFightSubsystem] Initialized for encounterId='{0}' tier={1}", host.EncounterId, tier);
                                // Restoring here covers players who were already online before
                                // challenges became available. The quest update then resyncs each
                                // player's quest log.
                                foreach (var player in QuestOnlinePlayers.All)
                                {
                                        if (player == null) continue;
                                        RestoreFightInstancesForPlayer(player);
                                        QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem] TryInitializeChallenges failed for encounterId='{0}': {1}", host.EncounterId, ex);
                        }
                        // Set outside the try, so a failure while restoring players is logged once
                        // instead of being retried on every call.
                        initialized = true;
                }

                /// <summary>
                /// Tears down the bridge, HUD sync and managers, then runs the normal
                /// initialization again for the given tier and restores every online player's
                /// fights. Errors are logged, not thrown.
                /// </summary>
                public void ReinitializeChallengesAndHud(int tier)
                {
                        if (sapi == null) return;
                        try
                        {
                                DisposeQuestLifecycleBridge();
                                DisposeHud();
                                // Clearing challengeManager makes HasChallenges false, so
                                // TryInitializeChallenges goes through its throttled load path
                                // again.
                                fightInstances = null;
                                challengeManager = null;
                                initialized = false;
                                challengeDefs = null;
                                TryInitializeChallenges(tier);
                                InitializeHud();
                                // TryInitializeChallenges has already restored players if it
                                // succeeded. Running the restore again adds no duplicates, because
                                // RestoreFightInstancesForPlayer skips quest and player pairs that
                                // already have an instance.
                                foreach (var player in QuestOnlinePlayers.All)
                                {
                                        if (player == null) continue;
                                        RestoreFightInstancesForPlayer(player);
                                        QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem] ReinitializeChallengesAndHud failed for encounterId='{0}': {1}", host.EncounterId, ex);
                        }
                }

                /// <summary>
                /// Rebuilds fight instances for the player's active quests that map to a boss of
                /// the current tier, filling each one from persisted watched attributes. Any
                /// started fight whose boss is gone is reconciled. Called on initialization and
                /// when a player first enters HUD range.
                /// </summary>
                public void RestoreFightInstancesForPlayer(IServerPlayer player)
                {
                        if (!HasChallenges || player == null || fightInstances == null || modeConfig == null) return;

                        try
                        {
                                // Returns quietly while the quest system isn't available.
                                QuestSystem questSystem = QuestSystemCache.Get(sapi);
                                if (questSystem == null) return;

                                var playerQuests = questSystem.GetPlayerQuests(player.PlayerUID);
                                if (playerQuests == null || playerQuests.Count == 0) return;

                                foreach (ActiveQuest aq in playerQuests)
                                {
                                        if (aq == null || string.IsNullOrWhiteSpace(aq.questId)) continue;

                                        (string bossKey, int variant)? bossInfo =
                                                modeConfig.FindBossByQuestId(aq.questId);
                                        // A quest that doesn't map to a boss in this mode config
                                        // is not an encounter fight.
                                        if (bossInfo == null) continue;

                                        // Only restore instances for the current encounter tier.
                                        if (bossInfo.Value.variant != currentTier)
                                        {
                                                QuestLog.Debug("encounter/combat", "[EncounterFightSubsystem] RestoreFightInstancesForPlayer: skipping questId='{0}' variant={1} for tier={2}",
                                                        aq.questId, bossInfo.Value.variant, currentTier);
                                                continue;
                                        }

                                        // An existing instance keeps its in-memory state; only
                                        // missing instances are rebuilt from saved data.
                                        if (fightInstances.TryGet(aq.questId, player.PlayerUID) != null)
                                                continue; // Instance already exists (player might have reconnected)

                                        // The instance is created with the boss key and variant
                                        // resolved from the quest id.
                                        EncounterFightInstance instance = fightInstances.GetOrCreate(
                                                aq.questId, player.PlayerUID,
                                                bossInfo.Value.bossKey, bossInfo.Value.variant);

                                        if (instance == null) continue;

                                        // Load persisted state from WatchedAttributes.
                                        var persisted = LoadFightInstanceState(player, aq.questId);

                                        // Recover rolled challenges: first try persisted state,
                                        // then re-roll if none were stored.
                                        if (persisted.rolledChallenges == null || persisted.rolledChallenges.Count == 0)
                                        {
                                                // With nothing stored, challenges are rolled now and
                                                // read back from the attribute store, so the
                                                // instance and the saved attributes hold the same
                                                // list.
                                                RollChallengesForPlayer(player, aq.questId, bossInfo.Value.variant, bossInfo.Value.bossKey);
                                                persisted.rolledChallenges = GetRolledChallenges(player.PlayerUID, aq.questId);
                                        }

                                        instance.RolledChallenges = persisted.rolledChallenges;

                                        // Restore receives the saved session, soft-reset flag,
                                        // rolled list and statuses. The session is null when
                                        // nothing was saved for this quest.
                                        instance.Restore(persisted.session, persisted.rolledChallenges,
                                                         persisted.softResetted, persisted.challengeStatuses);

                                        IEncounterBossEntry bossEntry = modeConfig.FindBoss(bossInfo.Value.bossKey);
                                        // Configuration and participant registration happen after
                                        // Restore, and the saved statuses are imported into the
                                        // status board after both.
                                        challengeManager?.ConfigureInstance(instance, bossEntry, bossInfo.Value.variant);
                                        challengeManager?.RegisterParticipant(instance, player.PlayerUID);
                                        instance.StatusBoard.ImportFrom(persisted.challengeStatuses);

                                        // A fight saved as started but unfinished whose boss
                                        // entity can't be found is either closed as a defeat or
                                        // soft-reset, so it doesn't stay active with no boss.
                                        if (instance.Started && !instance.Finished)
                                        {
                                                if (!IsBossEntityAliveFor(instance))
                                                {
                                                        ReconcileStaleFightInstance(instance);
                                                }
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                // Errors are logged per player. Instances created before the
                                // failure stay in the manager.
                                QuestLog.Warning("encounter/combat", "[EncounterFightSubsystem] RestoreFightInstancesForPlayer failed for player '{0}': {1}",
                                        player.PlayerUID, ex);
                        }
                }

                /// <summary>
                /// Delegates rolling to the attribute store, passing the mode config, tier and boss
                /// key. Nothing happens before challenges are available or without a quest id.
                /// </summary>
                internal void RollChallengesForPlayer(IServerPlayer player, string questId, int variant, string bossKey)
                {
                        if (!HasChallenges || player == null || string.IsNullOrWhiteSpace(questId)) return;
                        EncounterChallengeAttributeStore.RollForQuest(
                                sapi, modeConfig, player, questId, variant, bossKey);
                }

                /// <summary>Gets the rolled challenges stored for a player's quest.</summary>
                internal List<EncounterChallengeCondition> GetRolledChallenges(string playerUid, string questId)
                {
                        // Empty input yields a fresh empty list rather than null.
                        if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return new List<EncounterChallengeCondition>();
                        // Reads from the online player's watched attributes under the store's
                        // prefix for this mode config.
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
                        string attrPrefix = EncounterChallengeAttributeStore.AttrPrefix(modeConfig);
                        return EncounterChallengeAttributeStore.GetRolledChallenges(player, attrPrefix, questId);
                }

                /// <summary>Clears rolled challenges from WatchedAttributes.</summary>
                internal void ClearRolledChallenges(string playerUid, string questId)
                {
                        // Clears through the same online-player lookup and prefix that
                        // GetRolledChallenges reads with.
                        if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return;
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
                        string attrPrefix = EncounterChallengeAttributeStore.AttrPrefix(modeConfig);
                        EncounterChallengeAttributeStore.ClearRolledChallenges(player, attrPrefix, questId);
                }

                /// <summary>
                /// Writes the rolled list under the store's prefix. It is skipped when the player
                /// has no entity or no watched attributes.
                /// </summary>
                private void StoreRolledChallenges(IServerPlayer player, string questId, List<EncounterChallengeCondition> challenges)
                {
                        if (player?.Entity?.WatchedAttributes == null) return;
                        string attrPrefix = EncounterChallengeAttributeStore.AttrPrefix(modeConfig);
                        EncounterChallengeAttributeStore.StoreRolledChallenges(player, attrPrefix, questId, challenges);
                }

                /// <summary>
                /// Writes an instance's rolled challenges, per-player challenge statuses and fight
                /// session into the player's watched attributes. Each path is marked dirty so the
                /// change is sent to the client. Statuses are written only when there are any, the
                /// session only when it exists, and failures are logged rather than thrown.
                /// </summary>
                internal void SaveFightInstanceState(IServerPlayer player, EncounterFightInstance instance)
                {
                        if (player?.Entity?.WatchedAttributes == null || instance == null) return;
                        try
                        {
                                // Same fallback as the lifecycle bridge and
                                // LoadFightInstanceState, so save and load agree on keys.
                                string attrPrefix = modeConfig?.watchedAttributePrefix ?? "brinevan:ambient";
                                if (instance.RolledChallenges != null)
                                        StoreRolledChallenges(player, instance.QuestId, instance.RolledChallenges);

                                var statuses = challengeManager?.GetPlayerStatuses(instance, instance.PlayerUid);
                                if (statuses != null && statuses.Count > 0)
                                {
                                        var tree = new TreeAttribute();
                                        // Status keys are stored with a playerUid: prefix. For UID
                                        // abc, key nohit becomes abc:nohit, while abc:nohit or
                                        // ABC:nohit is left alone because the check ignores case.
                                        string playerPrefix = instance.PlayerUid + ":";
                                        foreach (var kvp in statuses)
                                        {
                                                string key = kvp.Key;
                                                if (!key.StartsWith(playerPrefix, StringComparison.OrdinalIgnoreCase))
                                                        key = playerPrefix + key;
                                                // Each status is narrowed to a byte and stored as an
                                                // int. LoadFightInstanceState accepts only stored
                                                // values from 0 to 3.
                                                tree.SetInt(key, (byte)kvp.Value);
                                        }
                                        string statusAttrKey = attrPrefix + ":" + ChallengeStatusesAttrKey + ":" + instance.QuestId;
                                        // The new tree replaces any previous one under this key,
                                        // so statuses that are no longer reported are dropped from
                                        // storage.
                                        player.Entity.WatchedAttributes.SetAttribute(statusAttrKey, tree);
                                        player.Entity.WatchedAttributes.MarkPathDirty(statusAttrKey);
                                }

                                if (instance.Session != null)
                                {
                                        var session = instance.Session;
                                        var tree = new TreeAttribute();
                                        tree.SetBool("started", session.Started);
                                        tree.SetBool("finished", session.Finished);
                                        tree.SetInt("spawnTier", session.SpawnTier);
                                        // A running fight stores its elapsed time so far; a
                                        // finished or unstarted fight stores its recorded
                                        // duration.
                                        tree.SetInt("durationMs", session.Started && !session.Finished
                                                ? session.GetElapsedMs()
                                                : session.DurationMs);
                                        tree.SetDouble("startGameHours", session.StartGameHours);
                                        tree.SetDouble("endGameHours", session.EndGameHours);
                                        // Left out when empty, so loading gives null.
                                        if (!string.IsNullOrWhiteSpace(session.FirstAttackerUid))
                                                tree.SetString("firstAttackerUid", session.FirstAttackerUid);
                                        tree.SetBool("bossEnraged", session.BossEnraged);
                                        // The instance's soft-reset flag travels inside the
                                        // session tree, so it is saved only when a session exists.
                                        tree.SetBool(SoftResettedAttrKey, instance.SoftResetted);
                                        string sessionAttrKey = attrPrefix + ":" + FightSessionAttrKey + ":" + instance.QuestId;
                                        player.Entity.WatchedAttributes.SetAttribute(sessionAttrKey, tree);
                                        player.Entity.WatchedAttributes.MarkPathDirty(sessionAttrKey);
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Warning("encounter/combat", "[EncounterFightSubsystem] SaveFightInstanceState failed for playerUid='{0}' questId='{1}': {2}",
                                        player.PlayerUID, instance.QuestId, ex);
                        }
                }

                /// <summary>
                /// Reads the saved session, soft-reset flag, statuses and rolled challenges for one
                /// quest. Missing pieces come back as a null session, false, and empty collections,
                /// and the status dictionary ignores key case.
                /// </summary>
                private (FightSession session, bool softResetted, Dictionary<string, ChallengeStatus> challengeStatuses, List<EncounterChallengeCondition> rolledChallenges) LoadFightInstanceState(IServerPlayer player, string questId)
                {
                        if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId))
                                return (null, false, new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase), new List<EncounterChallengeCondition>());

                        string attrPrefix = modeConfig?.watchedAttributePrefix ?? "brinevan:ambient";
                        // Rolled challenges come from the attribute store, not from the keys built
                        // below.
                        var rolledChallenges = GetRolledChallenges(player.PlayerUID, questId);

                        var savedStatuses = new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);
                        string statusAttrKey = attrPrefix + ":" + ChallengeStatusesAttrKey + ":" + questId;
                        var statusTree = player.Entity.WatchedAttributes.GetTreeAttribute(statusAttrKey);
                        if (statusTree != null)
                        {
                                string prefix = player.PlayerUID + ":";
                                foreach (var kvp in statusTree)
                                {
                                        string key = kvp.Key;
                                        // A value of -1 marks a missing or non-integer entry.
                                        // Together with the upper bound, this drops anything
                                        // outside 0 to 3 before the enum cast.
                                        int val = statusTree.GetInt(key, -1);
                                        if (val < 0 || val > 3) continue;
                                        // Keys saved without a player prefix are given one,
                                        // matching the form SaveFightInstanceState writes.
                                        if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                                key = prefix + key;
                                        savedStatuses[key] = (ChallengeStatus)(byte)val;
                                }
                        }

                        FightSession session = null;
                        bool softResetted = false;
                        string sessionAttrKey = attrPrefix + ":" + FightSessionAttrKey + ":" + questId;
                        var sessionTree = player.Entity.WatchedAttributes.GetTreeAttribute(sessionAttrKey);
                        if (sessionTree != null)
                        {
                                // Fields absent from the tree take the getters' defaults: false,
                                // 0, 0.0 or null.
                                session = new FightSession
                                {
                                        Started = sessionTree.GetBool("started"),
                                        Finished = sessionTree.GetBool("finished"),
                                        SpawnTier = sessionTree.GetInt("spawnTier"),
                                        DurationMs = sessionTree.GetInt("durationMs"),
                                        StartGameHours = sessionTree.GetDouble("startGameHours"),
                                        EndGameHours = sessionTree.GetDouble("endGameHours"),
                                        FirstAttackerUid = sessionTree.GetString("firstAttackerUid"),
                                        BossEnraged = sessionTree.GetBool("bossEnraged")
                                };
                                softResetted = sessionTree.GetBool(SoftResettedAttrKey);
                        }

                        return (session, softResetted, savedStatuses, rolledChallenges);
                }

                /// <summary>Called when a boss fight begins (boss agro triggered). Ensures fight instance and challenges are initialized.</summary>
                internal void OnBossFightStart(string playerUid, string questId, string bossKey, int variant)
                {
                        // Cheap on repeat calls. Each combat event calls this, and after the first
                        // call the instance is already Started, so only the boss key update runs.
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return;

                        // A boss key unknown to the mode config stops here, before any instance is
                        // created.
                        var bossEntry = modeConfig?.FindBoss(bossKey);
                        if (bossEntry == null) return;

                        // Creates the instance if needed; unlike the lookup in
                        // DispatchCombatEvent, this can add a new one.
                        EncounterFightInstance instance =
                                fightInstances.GetOrCreate(questId, playerUid, bossKey, variant);
                        if (instance == null) return;

                        // Updated before the Started check, so an instance that is already running
                        // still picks up the latest boss key.
                        instance.UpdateBossKey(bossKey);

                        // Skip if already fully started
                        if (instance.Started)
                                return;

                        // Ensure rolled challenges are stored before instance setup
                        var existingChallenges = GetRolledChallenges(playerUid, questId);
                        // Stored challenges replace the instance's list only when there are some;
                        // an empty store leaves whatever Restore set.
                        if (existingChallenges?.Count > 0)
                        {
                                instance.RolledChallenges = existingChallenges;
                        }
                        // The start is recorded in in-game calendar hours, the same clock
                        // OnBossDefeated uses to finish the fight.
                        double startEpoch = sapi.World.Calendar.TotalHours;
                        instance.Start(startEpoch, variant, playerUid);

                        // Configure the instance's challenge engine if it has no active challenges yet.
                        bool hasActiveKeys = instance.ChallengeEngine.ActiveChallengeKeys.Any();

                        // An instance already configured during restore keeps its engine;
                        // configuration runs here only when no challenge is active yet.
                        if (!hasActiveKeys)
                        {
                                challengeManager.ConfigureInstance(instance, bossEntry, variant);
                                challengeManager.RegisterParticipant(instance, playerUid);
                        }

                        // Persist the updated state
                        SaveFightInstanceState(QuestOnlinePlayers.GetByUid(playerUid), instance);
                        // Refreshes only this player's HUD.
                        hudSync?.MarkDirty(playerUid);
                }

                /// <summary>
                /// Fires one achievement event for the player, with the keys of the challenges they
                /// passed as tags. Nothing is fired when none passed or the player is offline.
                /// </summary>
                private void FireChallengeTagAchievements(ICoreServerAPI sapi, string playerUid, string bossKey, int variant, string questId)
                {
                        if (sapi == null || string.IsNullOrWhiteSpace(playerUid)) return;

                        // Read from the live instance, so the tags reflect EvaluateFinal when this
                        // runs after it.
                        var passedChallenges = GetCompletedChallenges(playerUid, questId);
                        if (passedChallenges == null || passedChallenges.Count == 0) return;

                        var achievements = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
                        if (achievements == null) return;

                        var scopedPlayer = QuestOnlinePlayers.GetByUid(playerUid);
                        if (scopedPlayer == null) return;

                        // The event type comes from the encounter definition and falls back to
                        // trialkill.
                        string eventType = host?.GetEncounterDefinition()?.achievementEventType ?? "trialkill";

                        // For variant 2 the extra field is "2"; a variant of 0 or below sends no
                        // extra value.
                        var eventData = new TrackerEvent
                        {
                                Type = eventType,
                                Code = bossKey,
                                Extra = variant > 0 ? variant.ToString() : null,
                                Tags = passedChallenges
                        };

                        achievements.FireEvent(scopedPlayer, eventData);
                }

                /// <summary>
                /// Routes one combat event to the challenge manager. Only existing instances
                /// receive events, and the first event for an instance also starts its fight
                /// through OnBossFightStart.
                /// </summary>
                internal void DispatchCombatEvent(string playerUid, string questId, CombatEvent ev)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return;

                        EncounterFightInstance instance = fightInstances.TryGet(questId, playerUid);
                        if (instance == null) return;

                        // Runs before dispatch, so the challenge engine is configured and the
                        // session started before the event is evaluated.
                        OnBossFightStart(playerUid, questId, instance.BossKey, instance.Variant);

                        challengeManager.DispatchEvent(instance, ev);
                }

                /// <summary>
                /// Returns live per-player statuses from the challenge manager. When challenges or
                /// the instance are missing, it returns an empty dictionary that ignores key case.
                /// </summary>
                internal Dictionary<string, ChallengeStatus> GetPlayerChallengeStatuses(string playerUid, string questId)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId))
                                return new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);

                        EncounterFightInstance instance = fightInstances.TryGet(questId, playerUid);
                        if (instance == null)
                                return new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);

                        return challengeManager.GetPlayerStatuses(instance, playerUid);
                }

                /// <summary>
                /// Returns the keys whose status is Passed. For the statuses a: Passed, b: Failed
                /// and c: OnTrack, it yields only a.
                /// </summary>
                internal List<string> GetCompletedChallenges(string playerUid, string questId)
                {
                        var statuses = GetPlayerChallengeStatuses(playerUid, questId);
                        return statuses
                                .Where(kvp => kvp.Value == ChallengeStatus.Passed)
                                .Select(kvp => kvp.Key)
                                .ToList();
                }

                /// <summary>
                /// Soft-resets every running instance of this boss at the current tier, then saves
                /// each online player's state and refreshes their HUD. Finished, unstarted and
                /// other-tier instances are left alone.
                /// </summary>
                internal void SoftResetForBoss(string bossKey)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(bossKey)) return;
                        if (fightInstances == null) return;

                        foreach (EncounterFightInstance instance in fightInstances.GetAllForBossKey(bossKey))
                        {
                                if (instance == null) continue;
                                if (instance.Finished) continue;
                                if (!instance.Started) continue;
                                if (instance.Variant != currentTier) continue;

                                instance.SoftReset();

                                IServerPlayer player = QuestOnlinePlayers.GetByUid(instance.PlayerUid);
                                // Offline players aren't saved here; their instance holds the soft
                                // reset in memory only.
                                if (player != null) SaveFightInstanceState(player, instance);

                                if (!string.IsNullOrWhiteSpace(instance.PlayerUid))
                                        hudSync?.MarkDirty(instance.PlayerUid);
                        }
                }

                // ---- Boss resolution helpers ----

                /// <summary>Checks whether the actual spawned boss entity for a fight
                /// instance is still alive. Prefers the spawned entity id over the
                /// orchestrator lookup.</summary>
                private bool IsBossEntityAliveFor(EncounterFightInstance instance)
                {
                        // A missing API or instance counts as not alive.
                        if (sapi == null || instance == null) return false;

                        // 1. Direct entity ID association
                        if (SpawnedEntityId > 0)
                        {
                                // SpawnedEntityId belongs to the subsystem, not to the instance.
                                // Any live entity with that id therefore counts for every
                                // instance, whatever its boss key.
                                var entity = sapi.World?.GetEntityById(SpawnedEntityId);
                                if (entity != null && entity.Alive)
                                        return true;
                        }

                        // 2. Orchestrator lookup of tracked bosses
                        var runner = sapi.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                        // Falls back to the ambient orchestrator for this encounter id, matching
                        // its tracked live bosses to the instance by boss key, ignoring case.
                        var orch = runner?.GetAmbientOrchestrator(host?.EncounterId);
                        if (orch != null)
                        {
                                foreach (var pair in orch.GetAliveTrackedBosses())
                                {
                                        var entry = pair.Item1;
                                        var entity = pair.Item2;
                                        if (entity == null || !entity.Alive) continue;
                                        if (string.Equals(entry?.bossKey, instance.BossKey, StringComparison.OrdinalIgnoreCase))
                                                return true;
                                }
                        }

                        return false;
                }

                /// <summary>Checks whether the encounter's boss pools are on death
                /// cooldown. Used to distinguish a stale fight instance (killed but
                /// bookkeeping missed) from one legitimately abandoned by the player.</summary>
                private bool IsEncounterOnCooldown()
                {
                        // Compares the orchestrator's dead-until hour with the current calendar
                        // hour. For example, DeadUntilTotalHours 1050.5 at hour 1050.0 is still on
                        // cooldown. No orchestrator means no cooldown.
                        if (sapi == null) return false;
                        var runner = sapi.ModLoader?.GetModSystem<EncounterRunnerSystem>(true);
                        var orch = runner?.GetAmbientOrchestrator(host?.EncounterId);
                        if (orch == null) return false;
                        double nowHours = sapi.World?.Calendar?.TotalHours ?? 0;
                        return orch.DeadUntilTotalHours > nowHours;
                }

                /// <summary>Repairs a fight instance whose boss is already gone. If the
                /// encounter is on cooldown and this player actually fought it, treats the
                /// missed kill as a real defeat; otherwise soft-resets so the fight doesn't
                /// stall forever.</summary>
                private void ReconcileStaleFightInstance(EncounterFightInstance instance)
                {
                        // Only started, unfinished instances are reconciled.
                        if (instance == null || !instance.Started || instance.Finished) return;

                        bool onCooldown = IsEncounterOnCooldown();
                        // The player counts as a participant only if the session lists this
                        // instance's own player. A null session counts as not participated.
                        bool participated = instance.Session?.IsParticipant(instance.PlayerUid) == true;

                        if (onCooldown && participated)
                        {
                                QuestLog.Important("encounter/combat", "[EncounterFightSubsystem] Reconciling stale active fight as defeated: questId='{0}' playerUid='{1}' bossKey='{2}' variant={3} encounterId='{4}'",
                                        instance.QuestId, instance.PlayerUid, instance.BossKey, instance.Variant, host?.EncounterId);
                                // Passing no quest id makes OnBossDefeated finish every running
                                // instance with this boss key, limited to this variant when it is
                                // above 0, not only this instance.
                                OnBossDefeated(instance.BossKey, null, instance.Variant);
                        }
                        else
                        {
                                QuestLog.Important("encounter/combat", "[EncounterFightSubsystem] Reconciling stale active fight as soft-reset: questId='{0}' playerUid='{1}' bossKey='{2}' variant={3} onCooldown={4} participated={5} encounterId='{6}'",
                                        instance.QuestId, instance.PlayerUid, instance.BossKey, instance.Variant, onCooldown, participated, host?.EncounterId);
                                // Otherwise the fight returns to a soft-reset state, which is
                                // saved for an online player and shown on the HUD.
                                instance.SoftReset();
                                IServerPlayer p = QuestOnlinePlayers.GetByUid(instance.PlayerUid);
                                if (p != null) SaveFightInstanceState(p, instance);
                                if (!string.IsNullOrWhiteSpace(instance.PlayerUid))
                                        MarkHudDirty(instance.PlayerUid);
                        }
                }

                // ---- Enumerate active fight instances ----

                internal IEnumerable<EncounterFightInstance> GetActiveFightInstances()
                {
                        // Before challenges load there is nothing to enumerate.
                        if (!HasChallenges) return Array.Empty<EncounterFightInstance>();
                        // The filter is lazy: the started and finished checks run when the caller
                        // enumerates, against the manager's contents at that time.
                        return fightInstances.GetAll().Where(i => i != null && i.Started && !i.Finished);
                }

                /// <summary>
                /// Reports whether a player has a running fight for a quest. This check has a side
                /// effect: a running instance whose boss entity can't be found is reconciled before
                /// false is returned.
                /// </summary>
                internal bool HasActiveFightInstance(string playerUid, string questId)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return false;
                        var instance = fightInstances?.TryGet(questId, playerUid);
                        if (instance == null || !instance.Started || instance.Finished) return false;
                        // Cross-check against the actual spawned boss entity. A stale instance
                        // can outlive its boss, so reconcile it instead of reporting it active.
                        if (!IsBossEntityAliveFor(instance))
                        {
                                ReconcileStaleFightInstance(instance);
                                return false;
                        }
                        return true;
                }

                /// <summary>
                /// Returns the instance in whatever state it is in, or null.
                /// </summary>
                internal EncounterFightInstance GetFightInstance(string playerUid, string questId)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId)) return null;
                        return fightInstances?.TryGet(questId, playerUid);
                }

                /// <summary>
                /// Builds the per-challenge list for one player's quest: the name key, a pending,
                /// active, passed or failed status, and the bonus shards a passed challenge earns.
                /// It works with or without a live instance, taking rolled challenges and statuses
                /// from saved attributes when no instance exists.
                /// </summary>
                internal List<EncounterChallengeConditionStatusEntry> GetChallengeConditionStatuses(string playerUid, string questId)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(questId))
                                return new List<EncounterChallengeConditionStatusEntry>();

                        var instance = fightInstances.TryGet(questId, playerUid);
                        // The instance's list is used when present; otherwise the stored rolled
                        // challenges are read.
                        var rolledChallenges = instance?.RolledChallenges ?? GetRolledChallenges(playerUid, questId);
                        if (rolledChallenges == null || rolledChallenges.Count == 0)
                                return new List<EncounterChallengeConditionStatusEntry>();

                        // Without an instance, statuses come from the persisted attribute tree
                        // through the store.
                        var statuses = instance != null
                                ? challengeManager.GetPlayerStatuses(instance, playerUid)
                                : EncounterChallengeAttributeStore.LoadPersistedStatuses(
                                        QuestOnlinePlayers.GetByUid(playerUid),
                                        EncounterChallengeAttributeStore.AttrPrefix(modeConfig),
                                        questId);

                        if (statuses == null) statuses = new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);

                        // Variant of the fight (falling back to quest registry lookup)
                        int variant = instance?.Variant ?? 0;
                        // A missing instance or a variant of 0 falls back to the tier of the boss
                        // found by quest id.
                        if (variant <= 0)
                        {
                                var bossInfo = modeConfig?.FindBossByQuestId(questId);
                                if (bossInfo.HasValue) variant = bossInfo.Value.Tier;
                        }

                        // Apply shard multiplier from active modifier
                        float shardMult = 1f;
                        if (ModifierSystem != null && !string.IsNullOrWhiteSpace(ActiveModifierKey))
                        {
                                shardMult = ModifierSystem.GetMultiplier(ActiveModifierKey, "shardMult");
                        }

                        // The per-challenge reward for this tier, or 0 when the tier is unknown.
                        int bonusShardsPerChallenge = modeConfig != null && variant > 0
                                ? modeConfig.GetChallengeReward(variant)
                                : 0;

                        // Map challenge type to display name and status string
                        List<EncounterChallengeConditionStatusEntry> result = new List<EncounterChallengeConditionStatusEntry>();
                        foreach (EncounterChallengeCondition challenge in rolledChallenges)
                        {
                                string type = challenge != null ? challenge.type : null;
                                if (string.IsNullOrWhiteSpace(type)) continue;

                                // Status
                                ChallengeStatus cs;
                                // A challenge with no status entry is shown as pending.
                                if (!statuses.TryGetValue(type, out cs)) cs = ChallengeStatus.PendingEnd;

                                string statusStr;
                                int bonusShards = 0;
                                switch (cs)
                                {
                                        case ChallengeStatus.Passed:
                                                statusStr = "passed";
                                                // Only passed challenges earn shards, rounded down
                                                // after the modifier. For example, 4 shards at x1.5
                                                // gives 6, and at x1.3 gives floor(5.2) = 5.
                                                bonusShards = (int)Math.Floor(bonusShardsPerChallenge * shardMult);
                                                break;
                                        case ChallengeStatus.Failed:
                                                statusStr = "failed";
                                                break;
                                        case ChallengeStatus.OnTrack:
                                                statusStr = "active";
                                                break;
                                        default:
                                                statusStr = "pending";
                                                break;
                                }

                                ChallengeDefinition challengeDef = null;
                                // Definitions supply the display name key. A type with no
                                // definition or an empty key shows its own type string.
                                challengeDefs?.TryGetValue(type, out challengeDef);
                                string displayNameKey = challengeDef?.displayNameKey;
                                if (string.IsNullOrWhiteSpace(displayNameKey)) displayNameKey = type;

                                result.Add(new EncounterChallengeConditionStatusEntry
                                {
                                        nameKey = displayNameKey,
                                        status = statusStr,
                                        bonusShards = bonusShards
                                });
                        }

                        return result;
                }

                /// <summary>
                /// Per-tick work, in order: evaluate challenges for all instances, persist
                /// instances whose statuses changed, then apply the healing modifier. An exception
                /// in any step is logged and skips the remaining steps for that tick.
                /// </summary>
                public void TickChallenges(float dt)
                {
                        if (!HasChallenges) return;
                        try
                        {
                                challengeManager.EvaluateTickAll();

                                // Runs after evaluation, so statuses changed this tick are saved
                                // in the same tick.
                                SaveDirtyFightInstances();

                                ApplyHealingModifier();
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem] TickChallenges failed for encounterId='{0}': {1}", host.EncounterId, ex);
                        }
                }

                /// <summary>
                /// Players currently carrying the trialmod healing stat layer added here. Dispose
                /// uses this set to remove the layer.
                /// </summary>
                private readonly HashSet<string> healingModifiedPlayers =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The stat is saved with the player, so one left from before a restart is removed
                // the first time this subsystem sees the player.
                private readonly HashSet<string> healingSeenPlayers =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                /// <summary>
                /// Lowers healing effectiveness for participants of running fights while the active
                /// modifier's playerHealingMult is below 1. It removes the layer from online
                /// players who had it but no longer qualify.
                /// </summary>
                private void ApplyHealingModifier()
                {
                        if (sapi == null) return;

                        float mult = 1f;
                        if (ModifierSystem != null && !string.IsNullOrWhiteSpace(ActiveModifierKey))
                                mult = ModifierSystem.GetMultiplier(ActiveModifierKey, "playerHealingMult");

                        var participantUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Participants are gathered only when the multiplier reduces healing, and
                        // values within 0.001 of 1 count as no change. Otherwise the set stays
                        // empty and each online player's layer added here is removed.
                        if (mult < 0.999f && fightInstances != null)
                        {
                                foreach (var instance in fightInstances.GetAll())
                                {
                                        if (instance == null || !instance.Started || instance.Finished) continue;
                                        if (instance.Session == null) continue;
                                        foreach (var uid in instance.Session.GetParticipantUids())
                                                participantUids.Add(uid);
                                }
                        }

                        foreach (var player in QuestOnlinePlayers.All)
                        {
                                if (player?.Entity == null) continue;
                                if (mult < 0.999f && participantUids.Contains(player.PlayerUID))
                                {
                                        // The stat value is the offset from 1, so a multiplier of
                                        // 0.75 sets -0.25 under the trialmod layer.
                                        player.Entity.Stats.Set("healingeffectiveness", "trialmod", mult - 1f, true);
                                        healingModifiedPlayers.Add(player.PlayerUID);
                                }
                                else if (healingModifiedPlayers.Remove(player.PlayerUID) || !healingSeenPlayers.Contains(player.PlayerUID))
                                        player.Entity.Stats.Remove("healingeffectiveness", "trialmod");
                                // Marks the player as seen, so the first-sight removal in the
                                // branch above runs only once per player.
                                healingSeenPlayers.Add(player.PlayerUID);
                        }
                }

                /// <summary>
                /// Saves each instance whose challenge engine reports a status change, then clears
                /// that flag.
                /// </summary>
                private void SaveDirtyFightInstances()
                {
                        if (fightInstances == null) return;
                        foreach (var instance in fightInstances.GetAll())
                        {
                                if (instance == null || instance.ChallengeEngine?.StatusChanged != true) continue;
                                IServerPlayer player = QuestOnlinePlayers.GetByUid(instance.PlayerUid);
                                // An offline player's instance keeps its dirty flag, so it is
                                // saved on a later tick once that player is online.
                                if (player == null) continue;
                                SaveFightInstanceState(player, instance);
                                instance.ChallengeEngine.ClearDirty();
                        }
                }

                /// <summary>
                /// UIDs found in HUD range on the previous HUD pass. A UID missing here but in
                /// range now gets its fights restored.
                /// </summary>
                private readonly HashSet<string> hudInRangePlayers =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                /// <summary>
                /// Scratch set filled during each HUD pass and then copied into hudInRangePlayers.
                /// </summary>
                private readonly HashSet<string> currentInRange =
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                /// <summary>
                /// Milliseconds since the last HUD pass. TickHud runs its body once this reaches
                /// HudTickIntervalMs.
                /// </summary>
                private long hudTickAccumMs;
                private const int HudTickIntervalMs = 500;

                // ---- IEncounterFightSubsystem ----

                public EncounterFightSubsystem(
                        ICoreServerAPI sapi,
                        BlockEntityEncounterControl host,
                        EncounterModeConfig modeConfig,
                        EncounterHudSnapshotSync hudSync)
                {
                        // The server API and host block entity are required. The mode config and
                        // HUD sync may be null, which disables the features that depend on them.
                        this.sapi = sapi ?? throw new ArgumentNullException(nameof(sapi));
                        this.host = host ?? throw new ArgumentNullException(nameof(host));
                        this.modeConfig = modeConfig;
                        this.hudSync = hudSync;
                }

                public string EncounterId => host.EncounterId;
                /// <summary>
                /// True only once a challenge manager exists; most entry points check this first.
                /// </summary>
                public bool HasChallenges => challengeManager != null;

                /// <summary>
                /// Sets the tier and makes a first definition load without the retry throttle. HUD,
                /// bridge and player restores still wait for TryInitializeChallenges.
                /// </summary>
                public void Initialize(int defaultTier)
                {
                        if (modeConfig == null) return;
                        currentTier = defaultTier;
                        LoadChallengeDefinitions();
                }

                /// <summary>
                /// Removes the healing layer from the online players it was added to, then tears
                /// down the bridge, HUD sync and managers and clears initialized.
                /// </summary>
                public void Dispose()
                {
                        // Only online players can be cleaned here. A saved layer on an offline
                        // player is removed later by the first-sight check in ApplyHealingModifier
                        // of a subsystem that sees them.
                        foreach (var player in QuestOnlinePlayers.All)
                        {
                                if (player?.Entity != null && healingModifiedPlayers.Remove(player.PlayerUID))
                                        player.Entity.Stats.Remove("healingeffectiveness", "trialmod");
                        }
                        DisposeQuestLifecycleBridge();
                        DisposeHud();
                        challengeManager = null;
                        fightInstances = null;
                        challengeDefs = null;
                        initialized = false;
                }

                /// <summary>
                /// Disposing the bridge and setting it to null lets InitializeQuestLifecycleBridge
                /// build a new one later.
                /// </summary>
                private void DisposeQuestLifecycleBridge()
                {
                        if (questLifecycleBridge == null) return;
                        questLifecycleBridge.Dispose();
                        questLifecycleBridge = null;
                }

                /// <summary>
                /// Entity id of the boss this encounter spawned. A value of 0 or below means none,
                /// which skips the direct lookups in IsBossEntityAliveFor and ResolveBossSnapshot.
                /// </summary>
                public long SpawnedEntityId { get; set; }

                public void InitializeHud()
                {
                }

                /// <summary>
                /// Tells each playing client to drop the encounter HUD, then disposes the sync and
                /// empties the in-range set. A failure while sending removals is logged, and the
                /// sync is still disposed.
                /// </summary>
                public void DisposeHud()
                {
                        if (hudSync != null)
                        {
                                try
                                {
                                        foreach (var player in QuestOnlinePlayers.All)
                                        {
                                                if (player == null) continue;
                                                // Players who are still connecting or are leaving
                                                // get no removal.
                                                if (player.ConnectionState != EnumClientState.Playing) continue;
                                                hudSync.SendRemoval(player.PlayerUID);
                                        }
                                }
                                catch (Exception ex)
                                {
                                        QuestLog.Error("encounter/combat", "[EncounterFightSubsystem.Hud] DisposeHud failed for encounterId='{0}': {1}",
                                                host.EncounterId, ex);
                                }
                                hudSync.Dispose();
                                hudSync = null;
                        }
                        // With the set emptied, the next HUD pass treats every in-range player as
                        // newly arrived and restores their fights.
                        hudInRangePlayers.Clear();
                }

                /// <summary>Removes the encounter HUD for an in-range player who doesn't
                /// have an active fight quest for this encounter.</summary>
                public void RemoveNoQuestHudForPlayer(string playerUid)
                {
                        // Does nothing when the HUD sync is absent.
                        hudSync?.SendRemoval(playerUid);
                }

                /// <summary>
                /// Asks the sync to resend this player's HUD; nothing happens without a sync.
                /// </summary>
                public void MarkHudDirty(string playerUid)
                {
                        hudSync?.MarkDirty(playerUid);
                }

                /// <summary>
                /// After each 500 ms of accumulated tick time, finds playing players within the
                /// activation range and restores fights for those who weren't in range on the
                /// previous pass.
                /// </summary>
                public void TickHud(float dt)
                {
                        if (sapi == null) return;

                        // For example, with dt of 0.2 s the counter goes 200, 400, 600. The pass
                        // runs at 600, and the counter resets to 0, dropping the extra 100 ms.
                        hudTickAccumMs += (int)(dt * 1000);
                        if (hudTickAccumMs < HudTickIntervalMs) return;
                        hudTickAccumMs = 0;

                        try
                        {
                                currentInRange.Clear();

                                // Without a position the pass ends with currentInRange empty and
                                // hudInRangePlayers unchanged.
                                if (host?.Pos == null) return;

                                // An unset or non-positive range falls back to 120.
                                float activationRange = (modeConfig != null && modeConfig.activationRange > 0)
                                        ? modeConfig.activationRange
                                        : 120f;
                                var encounterCenter = new Vec3d(host.Pos.X + 0.5, host.Pos.Y + 0.5, host.Pos.Z + 0.5);
                                // The area query is narrowed further by IsPlayerInHudRange, which
                                // applies the encounter's own range rule.
                                foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, encounterCenter, activationRange, activationRange))
                                {
                                        if (player == null) continue;
                                        if (player.ConnectionState != EnumClientState.Playing) continue;
                                        if (!IsPlayerInHudRange(player)) continue;

                                        currentInRange.Add(player.PlayerUID);

                                        // Only arrivals are restored, so a player who stays in
                                        // range doesn't trigger the quest walk on every pass.
                                        if (!hudInRangePlayers.Contains(player.PlayerUID))
                                        {
                                                RestoreFightInstancesForPlayer(player);
                                        }
                                }

                                // Replaced as a whole, so players who left range drop out and are
                                // restored again if they come back.
                                hudInRangePlayers.Clear();
                                hudInRangePlayers.UnionWith(currentInRange);
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem.Hud] TickHud failed for encounterId='{0}': {1}",
                                        host.EncounterId, ex);
                        }
                }


                private EncounterHudSnapshot BuildEncounterHudSnapshot(IServerPlayer player)
                {
                        if (!HasChallenges || player == null) return null;
                        if (!IsPlayerInHudRange(player)) return null;

                        var instances = fightInstances.GetAllForPlayer(player.PlayerUID)
                                .Where(i => i != null && i.Variant == currentTier)
                                .ToList();
                        if (instances.Count == 0) return BuildNoQuestSnapshot();

                        var instance = instances.FirstOrDefault(i => i.Started && !i.Finished)
                                ?? instances.FirstOrDefault(i => i.Finished)
                                ?? instances.FirstOrDefault();

                        return BuildSnapshot(instance, player);
                }

                /// <summary>
                /// The range check shared by the HUD pass and the snapshot code. It measures from
                /// the centre of the control block and uses the same 120 fallback as TickHud.
                /// </summary>
                internal bool IsPlayerInHudRange(IServerPlayer player)
                {
                        if (player?.Entity == null || host?.Pos == null) return false;

                        float activationRange = modeConfig != null && modeConfig.activationRange > 0
                                ? modeConfig.activationRange
                                : 120f;
                        var pos = host.Pos;
                        var encounterCenter = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5);
                        return EncounterHudSnapshotBuilder.IsPlayerInEncounterRange(
                                player, sapi.World, pos, encounterCenter, activationRange);
                }

                /// <summary>Builds an idle snapshot showing the quest title with
                /// no active encounter.</summary>
                private EncounterHudSnapshot BuildNoQuestSnapshot()
                {
                        string questLabel = ResolveQuestLabel(currentTier);
                        string clientEncounterId = host.EncounterId
                                ?? $"__noquest__:unknown:tier{currentTier}";
                        return EncounterHudSnapshotBuilder.BuildSilentSnapshot(
                                clientEncounterId,
                                modeConfig?.localizationPrefix,
                                questLabel,
                                null,
                                null);
                }

                /// <summary>
                /// Turns one fight instance into the HUD snapshot a player sees. The snapshot holds
                /// the status, tier label, boss health and name, and each rolled challenge with its
                /// status, progress and optional failure reason. It also carries the speedkill time
                /// limit and the active modifier name.
                /// </summary>
                private EncounterHudSnapshot BuildSnapshot(EncounterFightInstance instance, IServerPlayer player)
                {
                        if (instance == null || player == null) return null;

                        EncounterStatus status = ResolveEncounterStatus(instance);
                        string difficultyId = ResolveQuestLabel(instance.Variant);

                        int timeLimitMs = 0;
                        float bossHealthPercent;
                        string bossName;
                        bool bossWave;
                        (bossHealthPercent, bossName, bossWave) = ResolveBossSnapshot();

                        var challenges = new List<ChallengeEntry>();
                        var rolled = instance.RolledChallenges;
                        if (rolled != null && rolled.Count > 0)
                        {
                                var statuses = challengeManager.GetPlayerStatuses(instance, player.PlayerUID);

                                foreach (EncounterChallengeCondition challenge in rolled)
                                {
                                        if (challenge == null || string.IsNullOrWhiteSpace(challenge.type)) continue;
                                        string type = challenge.type.ToLowerInvariant();
                                        ChallengeStatus cs;
                                        // A challenge with no status entry counts as on track
                                        // here, whereas GetChallengeConditionStatuses shows it as
                                        // pending.
                                        cs = statuses.TryGetValue(type, out ChallengeStatus s) ? s : ChallengeStatus.OnTrack;

                                        // While a fight instance exists but has not started yet, show
                                        // unresolved entries as pending rather than active.
                                        if (!instance.Started && cs != ChallengeStatus.Failed && cs != ChallengeStatus.Passed)
                                                cs = ChallengeStatus.PendingEnd;

                                        // DisplayName is left unset when the manager's name equals
                                        // the key, ignoring case.
                                        string displayName = challengeManager.GetChallengeDisplayName(type);
                                        var entry = new ChallengeEntry
                                        {
                                                Key = type,
                                                Status = cs
                                        };
                                        if (!string.Equals(displayName, type, StringComparison.OrdinalIgnoreCase))
                                                entry.DisplayName = displayName;
                                        // Only perfectdodge entries carry an ability code, which
                                        // is empty when the challenge defines none.
                                        if (string.Equals(type, "perfectdodge", StringComparison.OrdinalIgnoreCase))
                                                entry.AbilityCode = challenge.abilityCode ?? "";
                                        // Failure reasons are shown unless the mode config turns
                                        // them off; with no mode config they are shown.
                                        if (cs == ChallengeStatus.Failed && (modeConfig?.showFailureReasons ?? true))
                                                entry.FailureReason = instance.ChallengeEngine.GetFailureReason(player.PlayerUID, type);
                                        (int current, int max) = challengeManager.GetProgress(instance, player.PlayerUID, type);
                                        entry.ProgressCurrent = current;
                                        entry.ProgressMax = max;
                                        challenges.Add(entry);
                                }

                                // The first speedkill challenge sets the time limit. A missing or
                                // non-positive threshold counts as 3 minutes (180000 ms), and a
                                // threshold of 2.5 minutes gives 150000 ms.
                                var timeLimitChallenge = rolled.FirstOrDefault(c =>
                                        string.Equals(c?.type, "speedkill", StringComparison.OrdinalIgnoreCase));
                                if (timeLimitChallenge != null)
                                {
                                        float thresholdMinutes = timeLimitChallenge.thresholdMinutes > 0
                                                ? (float)timeLimitChallenge.thresholdMinutes
                                                : 3f;
                                        timeLimitMs = (int)(thresholdMinutes * 60000f);
                                }
                        }

                        string modifierName = GetActiveModifierNameKey();

                        // The same limit fills both timeLimitMs and speedkillLimitMs. Completed
                        // fights hold the result for 10000 ms, and participants are reported as 1
                        // of 1 in each snapshot.
                        var snapshot = new EncounterHudSnapshot
                        {
                                encounterId = host.EncounterId ?? instance.QuestId,
                                status = (int)status,
                                passive = false,
                                elapsedMs = instance.Session.GetElapsedMs(),
                                difficultyId = difficultyId,
                                timeLimitMs = timeLimitMs,
                                speedkillLimitMs = timeLimitMs,
                                resultHoldMs = status == EncounterStatus.Completed ? 10000 : 0,
                                bossWave = bossWave,
                                bossHealthPercent = bossHealthPercent,
                                aliveParticipants = 1,
                                totalParticipants = 1,
                                bossName = bossName,
                                challenges = challenges,
                                modifierName = modifierName
                        };

                        return snapshot;
                }

                private (float bossHealthPercent, string bossName, bool bossWave) ResolveBossSnapshot()
                {
                        // With no spawned entity, the HUD gets 0 health, no name and no wave flag.
                        if (SpawnedEntityId <= 0) return (0f, null, false);
                        Vintagestory.API.Common.Entities.Entity entity = sapi?.World?.GetEntityById(SpawnedEntityId);
                        return EncounterHudSnapshotBuilder.GetBossSnapshot(entity);
                }

                /// <summary>
                /// The check order sets the priority. A finished instance shows Completed even if
                /// it was soft-reset, and a soft-reset instance shows Cooldown even while it is
                /// Started.
                /// </summary>
                private static EncounterStatus ResolveEncounterStatus(EncounterFightInstance instance)
                {
                        if (instance.Finished) return EncounterStatus.Completed;
                        if (instance.SoftResetted) return EncounterStatus.Cooldown;
                        if (instance.Started) return EncounterStatus.Active;
                        return EncounterStatus.Preparing;
                }

                /// <summary>
                /// Builds a localization key for a tier label. Prefix trial with variant 2 gives
                /// trial-tier2-name, an empty prefix gives hud-tier2-name, and a variant of 0 or
                /// below gives null.
                /// </summary>
                private string ResolveQuestLabel(int variant)
                {
                        if (variant <= 0) return null;
                        string prefix = modeConfig?.localizationPrefix ?? "";
                        string nameKey = string.IsNullOrWhiteSpace(prefix)
                                ? $"hud-tier{variant}-name"
                                : $"{prefix}-tier{variant}-name";
                        return nameKey;
                }

                /// <summary>
                /// Null without a modifier system or key.
                /// </summary>
                private string GetActiveModifierNameKey()
                {
                        if (ModifierSystem == null || string.IsNullOrWhiteSpace(ActiveModifierKey)) return null;
                        return ModifierSystem.GetNameKey(ActiveModifierKey);
                }

                /// <summary>Returns encounter status for the active fight instance for a player, computed directly from server-side fight instance state.</summary>
                public EncounterHudSnapshot GetChallengeHudData(IServerPlayer player)
                {
                        if (!HasChallenges || player == null) return null;
                        if (!IsPlayerInHudRange(player)) return null;

                        // Only instances of the current tier are considered; with none, the player
                        // gets no snapshot.
                        var instances = fightInstances.GetAllForPlayer(player.PlayerUID)
                                .Where(i => i != null && i.Variant == currentTier)
                                .ToList();
                        if (instances.Count == 0) return null;

                        // Preference order: a running fight, then a finished one, then whatever
                        // remains.
                        var instance = instances.FirstOrDefault(i => i.Started && !i.Finished)
                                ?? instances.FirstOrDefault(i => i.Finished)
                                ?? instances.FirstOrDefault();

                        return BuildSnapshot(instance, player);
                }

                /// <summary>
                /// Returns the tier label and modifier name, which don't depend on a player; both
                /// are null before challenges load.
                /// </summary>
                public (string questLabel, string modifierName) GetStaticHudData()
                {
                        if (!HasChallenges) return (null, null);

                        string questLabel = ResolveQuestLabel(currentTier);
                        string modifierName = GetActiveModifierNameKey();

                        return (questLabel, modifierName);
                }

                /// <summary>
                /// Closes each running fight for a defeated boss. Each matching instance is
                /// finished, evaluated, saved, rewarded with achievements, sent a recap and
                /// recorded as a best result, and quest completion is queued for the end of the
                /// tick. A given quest id, or a variant above 0, limits which instances are closed.
                /// </summary>
                internal void OnBossDefeated(string bossKey, string questId, int variant)
                {
                        if (!HasChallenges || string.IsNullOrWhiteSpace(bossKey))
                        {
                                QuestLog.Warning("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated skipped: HasChallenges={0} bossKey='{1}' encounterId='{2}'",
                                        HasChallenges, bossKey, host?.EncounterId);
                                return;
                        }

                        try
                        {
                                double nowEpoch = sapi.World.Calendar.TotalHours;
                                // Materialized once, so the fallback below can replace the list
                                // and its count can be logged.
                                var instances = fightInstances.GetAllForBossKey(bossKey).ToList();

                                // If no instance carries this boss key but a quest id was given,
                                // the instances of that quest are used instead.
                                if (instances.Count == 0 && !string.IsNullOrWhiteSpace(questId))
                                {
                                        var fallback = fightInstances.GetAllForQuestId(questId).ToList();
                                        if (fallback.Count > 0)
                                        {
                                                QuestLog.Warning("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated: no instances for bossKey='{0}', found {1} by questId='{2}' — using fallback",
                                                        bossKey, fallback.Count, questId);
                                                instances = fallback;
                                        }
                                }

                                QuestLog.Debug("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated: bossKey='{0}' questId='{1}' variant={2} instancesFound={3} encounterId='{4}'",
                                        bossKey, questId, variant, instances.Count, host?.EncounterId);

                                foreach (var fightInstance in instances)
                                {
                                        if (fightInstance == null) continue;

                                        // A given quest id limits closing to that quest's
                                        // instances, compared ignoring case.
                                        if (!string.IsNullOrWhiteSpace(questId)
                                                && !string.Equals(fightInstance.QuestId, questId, StringComparison.OrdinalIgnoreCase))
                                        {
                                                QuestLog.Debug("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated skipping instance: questId mismatch instance.QuestId='{0}' vs '{1}'",
                                                        fightInstance.QuestId, questId);
                                                continue;
                                        }
                                        // A variant of 0 or below accepts every variant.
                                        if (variant > 0 && fightInstance.Variant != variant)
                                        {
                                                QuestLog.Debug("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated skipping instance: variant mismatch instance.Variant={0} vs {1}",
                                                        fightInstance.Variant, variant);
                                                continue;
                                        }
                                        // Finished instances are skipped, so a second defeat call
                                        // for the same boss leaves them alone. This includes
                                        // instances that OnBossKilled has already marked finished.
                                        if (!fightInstance.Started || fightInstance.Finished)
                                        {
                                                QuestLog.Debug("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated skipping inactive instance: questId='{0}' started={1} finished={2}",
                                                        fightInstance.QuestId, fightInstance.Started, fightInstance.Finished);
                                                continue;
                                        }

                                        QuestLog.Important("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated finishing instance: questId='{0}' playerUid='{1}' variant={2} started={3}",
                                                fightInstance.QuestId, fightInstance.PlayerUid, fightInstance.Variant, fightInstance.Started);

                                        // The fight is finished before the final evaluation, and
                                        // saved after it, so the stored statuses are the final
                                        // ones.
                                        fightInstance.Finish(nowEpoch);
                                        challengeManager.EvaluateFinal(fightInstance);

                                        IServerPlayer player = QuestOnlinePlayers.GetByUid(fightInstance.PlayerUid);
                                        if (player != null) SaveFightInstanceState(player, fightInstance);

                                        // Achievements, the recap and the best result all read the
                                        // statuses that EvaluateFinal just produced.
                                        FireChallengeTagAchievements(sapi, fightInstance.PlayerUid, bossKey, fightInstance.Variant, fightInstance.QuestId);

                                        SendRecap(sapi, fightInstance, bossKey);

                                        RecordBestResultForInstance(fightInstance, bossKey);

                                        // Defer the quest completion to the end of the tick.
                                        if (player != null)
                                        {
                                                var capturedSapi = sapi;
                                                var capturedPlayer = player;
                                                var capturedInstance = fightInstance;
                                                // Queued only for online players. The lambda
                                                // captures the API, player and instance as they are
                                                // at this moment.
                                                QuestDeferred.AtEndOfTick(() =>
                                                {
                                                        // Only complete the quest if the instance is still
                                                        // the current, finished one for this player+quest.
                                                        var current = fightInstances?.TryGet(capturedInstance.QuestId, capturedInstance.PlayerUid);
                                                        // If the instance was replaced or the managers were
                                                        // torn down before the end of the tick, the lookup
                                                        // no longer returns this object and the quest is
                                                        // left alone.
                                                        if (ReferenceEquals(current, capturedInstance) && capturedInstance.Finished)
                                                                TryCompleteEncounterQuest(capturedSapi, capturedPlayer, capturedInstance);
                                                });
                                        }
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem] OnBossDefeated failed for encounterId='{0}': {1}", host.EncounterId, ex);
                        }
                }

                /// <summary>
                /// Sends the player a fight recap: boss name, elapsed time, damage dealt and taken,
                /// deaths, and each challenge's pass or fail with failure reasons. Only players in
                /// the Playing state receive it.
                /// </summary>
                private void SendRecap(ICoreServerAPI sapi, EncounterFightInstance instance, string bossKey)
                {
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(instance.PlayerUid);
                        if (player?.ConnectionState != EnumClientState.Playing) return;

                        AmbientBossEntry bossEntry = modeConfig?.FindBoss(bossKey);
                        // Uses the boss's name key, or the boss key itself when the config has no
                        // entry.
                        string bossName = bossEntry?.nameKey ?? bossKey;

                        var statuses = challengeManager.GetPlayerStatuses(instance, instance.PlayerUid);
                        var challengeTypes = new List<string>();
                        var challengePassed = new List<bool>();
                        var failedChallenges = new List<string>();
                        var failureReasons = new List<string>();
                        // The arrays stay index-aligned: ChallengeTypes[i] passed when
                        // ChallengePassed[i] is true. The failure lists hold only failed entries,
                        // in the same order.
                        foreach (var kvp in statuses)
                        {
                                challengeTypes.Add(kvp.Key);
                                bool passed = kvp.Value == ChallengeStatus.Passed;
                                challengePassed.Add(passed);
                                if (kvp.Value == ChallengeStatus.Failed)
                                {
                                        failedChallenges.Add(kvp.Key);
                                        failureReasons.Add(instance.ChallengeEngine.GetFailureReason(instance.PlayerUid, kvp.Key));
                                }
                        }

                        // A missing entry for this player counts as 0.
                        float dmgDealt = instance.Session.DamageByPlayer.TryGetValue(instance.PlayerUid, out float d) ? d : 0f;
                        float dmgTaken = instance.Session.DamageTakenByPlayer.TryGetValue(instance.PlayerUid, out float t) ? t : 0f;
                        int deaths = instance.Session.DeathsByPlayer.TryGetValue(instance.PlayerUid, out int dc) ? dc : 0;
                        // For example, 95000 ms elapsed gives 95 s, which is sent as about 1.58
                        // minutes.
                        double elapsedSec = instance.Session.GetElapsedMs() / 1000.0;

                        // The variant is sent as both QualityTier and Tier, and the remaining
                        // speedkill time is sent as 0.
                        var recap = new DeathRecapPacket
                        {
                                BossName = bossName,
                                BossTrialKey = bossKey,
                                ElapsedSeconds = elapsedSec,
                                DamageDealt = dmgDealt,
                                DamageTaken = dmgTaken,
                                DeathCount = deaths,
                                ChallengeTypes = challengeTypes.ToArray(),
                                ChallengePassed = challengePassed.ToArray(),
                                QualityTier = instance.Variant,
                                Tier = instance.Variant,
                                FightDurationMinutes = (float)(elapsedSec / 60.0),
                                FailedChallenges = failedChallenges.ToArray(),
                                FailureReasons = failureReasons.ToArray(),
                                SpeedkillRemainingMinutes = 0f
                        };

                        // No packet goes out if the named channel isn't registered.
                        sapi.Network.GetChannel("brinevan:combat")?.SendPacket(recap, player);
                }

                /// <summary>
                /// Passes elapsed minutes, the number of passed challenges and whether the player
                /// died to the ambient mode's best-result record; other modes record nothing.
                /// Errors are logged and don't stop the rest of the defeat handling.
                /// </summary>
                private void RecordBestResultForInstance(EncounterFightInstance instance, string bossKey)
                {
                        try
                        {
                                // Only ambient encounter modes record best results.
                                if (host?.Mode is AmbientEncounterMode ambientMode)
                                {
                                        double elapsedMinutes = instance.Session.GetElapsedMinutes();

                                        Dictionary<string, ChallengeStatus> statuses =
                                                challengeManager.GetPlayerStatuses(instance, instance.PlayerUid);
                                        int passedCount = statuses != null
                                                ? statuses.Count(kvp => kvp.Value == ChallengeStatus.Passed)
                                                : 0;

                                        // A missing death entry and a death count of 0 both count
                                        // as a deathless fight.
                                        bool noDeaths = !instance.Session.DeathsByPlayer.ContainsKey(instance.PlayerUid)
                                                || instance.Session.DeathsByPlayer[instance.PlayerUid] == 0;

                                        ambientMode.RecordBestResult(instance.PlayerUid,
                                                bossKey, instance.Variant,
                                                elapsedMinutes, passedCount, noDeaths);
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Warning("encounter/combat", "[EncounterFightSubsystem] RecordBestResult failed for questId='{0}' playerUid='{1}': {2}",
                                        instance.QuestId, instance.PlayerUid, ex);
                        }
                }

                /// <summary>After all challenges are evaluated, finds the corresponding active quest
                /// and fires its trial-kill objective, so the quest can complete or the fight
                /// can be reopened for another attempt.</summary>
                private void TryCompleteEncounterQuest(ICoreServerAPI sapi, IServerPlayer player,
                                EncounterFightInstance instance)
                {
                        try
                        {
                                QuestSystem questSystem = QuestSystemCache.Get(sapi);
                                if (questSystem == null) return;

                                var playerQuests = questSystem.GetPlayerQuests(player.PlayerUID);
                                if (playerQuests == null || playerQuests.Count == 0) return;

                                // fired records that a trial objective was handled;
                                // objectivePassed holds whether that objective reported itself
                                // completable.
                                bool fired = false;
                                bool objectivePassed = false;

                                foreach (ActiveQuest aq in playerQuests)
                                {
                                        if (aq == null || string.IsNullOrWhiteSpace(aq.questId)) continue;
                                        // Only the quest this instance belongs to is considered,
                                        // compared ignoring case.
                                        if (!string.Equals(aq.questId, instance.QuestId, StringComparison.OrdinalIgnoreCase)) continue;

                                        // Resolve the quest's current action objectives.
                                        if (!questSystem.QuestRegistry.TryGetValue(aq.questId, out Quest quest) || quest == null)
                                                continue;

                                        // Objectives come from the player's current stage of the
                                        // quest.
                                        var actionObjectives = quest.GetActionObjectives(aq.currentStageIndex);
                                        if (actionObjectives == null) continue;

                                        foreach (ActionWithArgs objective in actionObjectives)
                                        {
                                                if (objective == null || string.IsNullOrWhiteSpace(objective.objectiveId)) continue;

                                                // Only process KillActiveTrial or KillActiveTrialGeneric objectives
                                                bool isTrialObjective = string.Equals(objective.id, "killactivetrialgeneric", StringComparison.OrdinalIgnoreCase)
                                                        || string.Equals(objective.id, "killactivetrial", StringComparison.OrdinalIgnoreCase);
                                                if (!isTrialObjective) continue;

                                                // Filter by variant if present in args
                                                int objectiveVariant = 0;
                                                // The first argument, if present, limits the
                                                // objective to a tier. An unparsable value leaves 0,
                                                // which matches every variant, as does an instance
                                                // variant of 0.
                                                if (objective.args != null && objective.args.Length >= 1)
                                                        int.TryParse(objective.args[0], out objectiveVariant);

                                                if (instance.Variant > 0 && objectiveVariant > 0 && instance.Variant != objectiveVariant)
                                                        continue;

                                                // Find the registered objective handler
                                                if (questSystem.ActionObjectiveRegistry == null
                                                        || !questSystem.ActionObjectiveRegistry.TryGetValue(objective.id, out ActionObjectiveBase actionObj)
                                                        || actionObj == null)
                                                        continue;

                                                // Let the objective handler decide completion
                                                bool objectiveFulfilled;
                                                try
                                                {
                                                        // The handler decides completion; a handler that
                                                        // throws counts as not fulfilled.
                                                        objectiveFulfilled = actionObj.IsCompletable(player, objective.args);
                                                }
                                                catch (Exception ex)
                                                {
                                                        QuestLog.Warning("quests/quest-objectives", "[EncounterFightSubsystem] IsCompletable failed for questId='{0}' objectiveId='{1}': {2}", aq.questId, objective.objectiveId, ex);
                                                        objectiveFulfilled = false;
                                                }

                                                // Route through QuestActionObjectiveCompletionUtil to fire
                                                // the objective's completion handling.
                                                QuestActionObjectiveCompletionUtil.TryFireOnComplete(
                                                        sapi,
                                                        player,
                                                        aq,
                                                        objective,
                                                        objective.objectiveId,
                                                        objectiveFulfilled);

                                                // Sync client quest log
                                                QuestActiveQuestUpdateUtil.SendUpdate(player, sapi);
                                                // Only the first matching trial objective is fired,
                                                // and both loops stop after it.
                                                fired = true;
                                                objectivePassed = objectiveFulfilled;
                                                break;
                                        }

                                        if (fired) break;
                                }

                                // If the objective was fired but not fulfilled,
                                // re-open the fight for a retry attempt.
                                if (fired && !objectivePassed)
                                {
                                        // A fired but unfulfilled objective reopens the finished
                                        // fight through a soft reset, so the boss can be fought
                                        // again.
                                        SoftResetFinishedForQuest(instance.QuestId, instance.PlayerUid);
                                }
                        }
                        catch (Exception ex)
                        {
                                QuestLog.Error("encounter/combat", "[EncounterFightSubsystem] TryCompleteEncounterQuest failed for questId='{0}' playerUid='{1}': {2}", instance.QuestId, instance.PlayerUid, ex);
                        }
                }

                /// <summary>
                /// Soft-resets running current-tier instances for a boss and refreshes their HUDs.
                /// The entity is only checked for null, and no state is saved here.
                /// </summary>
                public void OnBossSoftReset(Entity entity, string bossKey)
                {
                        if (entity == null || fightInstances == null || string.IsNullOrWhiteSpace(bossKey)) return;

                        var instances = fightInstances.GetAllForBossKey(bossKey).ToList();
                        foreach (var instance in instances)
                        {
                                if (!instance.Started || instance.Finished) continue;
                                if (instance.Variant != currentTier) continue;
                                instance.SoftReset();
                                MarkHudDirty(instance.PlayerUid);
                        }
                }

                /// <summary>Re-opens a finished fight instance for another attempt after a failed
                /// completion check.</summary>
                public void SoftResetFinishedForQuest(string questId, string playerUid)
                {
                        // Reopens only a finished instance; running or missing instances are left
                        // alone.
                        if (fightInstances == null || string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(playerUid)) return;
                        EncounterFightInstance instance = fightInstances.TryGet(questId, playerUid);
                        if (instance == null || !instance.Finished) return;

                        instance.SoftReset();
                        MarkHudDirty(playerUid);
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
                        if (player != null) SaveFightInstanceState(player, instance);
                        QuestLog.Important("encounter/combat", "[EncounterFightSubsystem] Soft-reset finished fight instance: questId='{0}' playerUid='{1}' — boss died without fulfilling the contract",
                                questId, playerUid);
                }

                /// <summary>Resets fight progress for a specific player on a quest — used when the player
                /// abandons the quest. Soft-resets the fight instance, fails its challenges, refreshes
                /// the HUD and persists the state.</summary>
                public void SoftResetForQuest(string questId, string playerUid)
                {
                        // Applies only to unfinished instances, so a finished fight keeps its
                        // result.
                        if (fightInstances == null || string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(playerUid)) return;
                        EncounterFightInstance instance = fightInstances.TryGet(questId, playerUid);
                        if (instance == null) return;
                        if (instance.Finished) return;

                        // The soft reset comes first, then every challenge is failed for this
                        // player. The state is then saved, so a later restore sees the failures.
                        instance.SoftReset();

                        // Fail all challenges so progress doesn't carry over to the next acceptance.
                        instance.FailAllChallengesForPlayer(playerUid);

                        MarkHudDirty(playerUid);
                        IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
                        if (player != null) SaveFightInstanceState(player, instance);
                }

                /// <summary>
                /// Marks each unfinished instance of this boss at the given tier as finished at the
                /// current calendar hour. Instances that never started are included, since only
                /// Finished is checked. The call order matters: OnBossDefeated skips finished
                /// instances, so instances closed here first are not evaluated or rewarded by it.
                /// </summary>
                public void OnBossKilled(Entity entity, string bossKey, int tier)
                {
                        // Only mark fight instances as finished here; evaluation and rewards
                        // are handled elsewhere.
                        if (entity == null || fightInstances == null || string.IsNullOrWhiteSpace(bossKey)) return;
                        var instances = fightInstances.GetAllForBossKey(bossKey).ToList();
                        foreach (var instance in instances)
                        {
                                if (instance.Variant != tier) continue;
                                if (instance.Finished) continue;
                                instance.Finish(sapi.World.Calendar.TotalHours);
                        }
                }
        }
}
