/*
 * Turns encounter boss kills into player rewards and runs the quest lifecycle around encounter
 * fight instances. EncounterProgressionBridge reads reward numbers and keys from an
 * IEncounterProgressionConfig and does its work through the shared systems held in an
 * EncounterProgressionContext. RegisterDefinitions registers the pity and progressive definitions
 * built from config, then those loaded from JSON assets. ProcessBossKill pays currency and
 * reputation, and GetReputation reads native reputation after a one-time merge of legacy values.
 * EncounterQuestLifecycleBridge only reacts to quest and death events after Subscribe is called;
 * on accept it creates or reuses fight instances, and on completion or removal it tears them down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using ArcanumLib.Data;
using Newtonsoft.Json.Linq;
using VsQuest;
using VsQuest.Services;
using ArcanumLib.Assets;
using ArcanumLib.Progression;
using VsQuest.Systems.Modifiers;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Reputation;

namespace VsQuest.Systems.EncounterEngine.Combat
{
    /// <summary>
    /// Thin reusable progression bridge for encounter-driven combat systems.
    ///
    /// The shared encounter layer owns the systems. This bridge defines the
    /// currencies, reputation keys, pity definitions, and progressive
    /// difficulty definitions that a specific mode wants to use.
    /// </summary>
    public class EncounterProgressionBridge
    {
        // 25% reputation increase on boss kills
        private const float ReputationKillBonus = 1.25f;

        protected readonly ICoreServerAPI sapi;
        protected readonly IEncounterProgressionConfig config;
        protected readonly EncounterProgressionContext context;
        /// <summary>
        /// Invoked on every kill, so the modifier multipliers reflect whatever modifier is active
        /// at that moment; a null delegate passes a null key on to the modifier system.
        /// </summary>
        protected readonly Func<string> getActiveModifierKey;

        /// <summary>
        /// No argument is rejected here; instead each method checks sapi, config or context for
        /// null before using it and quietly does nothing when one is missing.
        /// </summary>
        public EncounterProgressionBridge(
            ICoreServerAPI sapi,
            IEncounterProgressionConfig config,
            EncounterProgressionContext context,
            Func<string> getActiveModifierKey)
        {
            this.sapi = sapi;
            this.config = config;
            this.context = context;
            this.getActiveModifierKey = getActiveModifierKey;
        }

        /// <summary>
        /// These pass through to the context and yield null when no context was supplied.
        /// </summary>
        public PlayerProgressionSystem ProgressionSystem => context?.ProgressionSystem;

        public PitySystem PitySystem => context?.PitySystem;

        public ProgressiveDifficultySystem ProgressiveSystem => context?.ProgressiveSystem;

        /// <summary>
        /// Definitions built from config are registered first, then definitions read from asset
        /// files, each into the same pity and progressive systems.
        /// </summary>
        public void RegisterDefinitions()
        {
            RegisterPityDefinitions();
            RegisterProgressiveDefinitions();
            LoadProgressionConfigs();
        }

        /// <summary>
        /// Reputation is added up across the kill, first-clear and challenge steps and applied once
        /// at the end, while currency is credited step by step. Example with base reward 20, no
        /// modifiers, six earlier kills, a first clear and two challenges worth 5 each: kill rep
        /// floor(20*0.9*1.25)=22 and 20 shards; first clear floor(30*1.25)=37 rep and 30 shards;
        /// challenges floor(2*10*1.25)=25 rep and 10 shards; 84 reputation in total.
        /// </summary>
        public virtual void ProcessBossKill(
            string playerUid,
            string bossKey,
            int variant,
            List<string> completedChallenges)
        {
            // Returns before the kill count is touched, so a kill without a player or config
            // leaves no trace at all.
            if (string.IsNullOrWhiteSpace(playerUid) || config == null)
            {
                return;
            }

            PlayerProgressionSystem progressionSystem = context?.ProgressionSystem;
            if (progressionSystem == null)
            {
                return;
            }

            string reputationKey = config.ReputationKey;
            string currencyKey = config.CurrencyKey;
            if (string.IsNullOrWhiteSpace(reputationKey) || string.IsNullOrWhiteSpace(currencyKey))
            {
                return;
            }

            string activeModifierKey = getActiveModifierKey?.Invoke();
            // Both multipliers fall back to 1 when there is no modifier system.
            float shardMultiplier = context?.ModifierSystem?.GetMultiplier(activeModifierKey, "shardMult") ?? 1f;
            float repMultiplier = context?.ModifierSystem?.GetMultiplier(activeModifierKey, "reputationMult") ?? 1f;

            int baseShards = config.GetBaseReward(variant);
            // The count is read before it is incremented, so a player's first kill sees 0 and gets
            // full reputation. Five or more earlier kills cut reputation to 90%, ten or more to
            // 75%. Shards are never reduced this way.
            int killCount = progressionSystem.GetKillCount(playerUid, bossKey);
            float repMultiKillBonus = killCount >= 10 ? 0.75f : killCount >= 5 ? 0.9f : 1f;
            progressionSystem.IncrementKillCount(playerUid, bossKey);

            // Total reputation is the sum of each reward step times the combined reputation multiplier.
            int repReward = 0;
            // Flooring happens once, on the whole product; for example a reputation reward of 13
            // at the 0.75 tier gives floor(13*0.75*1.25)=floor(12.1875)=12.
            int killRepBonus = (int)Math.Floor(config.GetReputationReward(variant) * repMultiplier * repMultiKillBonus * ReputationKillBonus);
            int killShards = (int)Math.Floor(baseShards * shardMultiplier);
            repReward += killRepBonus;
            progressionSystem.AddCurrency(playerUid, currencyKey, killShards);
            List<string> shardDetails = new List<string> { $"kill {killShards}" };

            // The first clear is recorded before it is paid, so every later kill of this boss
            // skips this block.
            if (!progressionSystem.HasFirstClear(playerUid, bossKey))
            {
                progressionSystem.RecordFirstClear(playerUid, bossKey);
                // First-clear rewards use a fixed base of 30 for both reputation and shards,
                // whatever the tier.
                int firstClearRep = (int)Math.Floor(30 * repMultiplier * ReputationKillBonus);
                int firstClearShards = (int)Math.Floor(30 * shardMultiplier);
                repReward += firstClearRep;
                progressionSystem.AddCurrency(playerUid, currencyKey, firstClearShards);
                shardDetails.Add($"first clear {firstClearShards}");
            }

            // A null challenge list counts as zero completed challenges.
            int completedCount = completedChallenges?.Count ?? 0;
            if (completedCount > 0)
            {
                int challengeShards = config.GetChallengeReward(variant);
                // Each challenge is worth 10 base reputation, while its shard value comes from the
                // config for this tier.
                int challengeRep = (int)Math.Floor(completedCount * 10 * repMultiplier * ReputationKillBonus);
                // Example: 3 challenges at 7 shards with a 1.5 multiplier give floor(31.5)=31.
                int totalChallengeShards = (int)Math.Floor(completedCount * challengeShards * shardMultiplier);
                repReward += challengeRep;
                progressionSystem.AddCurrency(playerUid, currencyKey, totalChallengeShards);
                shardDetails.Add($"{completedCount} challenge(s) {totalChallengeShards}");
            }

            // Award rune currency for boss kill (independent of reputation)
            AwardRuneCurrencyForBossKill(playerUid, bossKey, variant);

            // Always add reputation to the native reputation system
            AddReputationToReputationSystem(playerUid, repReward);

            // The attempt is recorded before the bonuses are read, so the bonus below already
            // includes this kill.
            string progressiveDefinitionId = config.ProgressiveDefinitionId;
            if (!string.IsNullOrWhiteSpace(progressiveDefinitionId))
            {
                context?.ProgressiveSystem?.RecordAttempt(playerUid, progressiveDefinitionId);
            }

            // This call runs even when the definition id is blank.
            Dictionary<string, float> progressiveBonuses = context?.ProgressiveSystem?.GetBonuses(playerUid, progressiveDefinitionId);
            if (progressiveBonuses != null
                && progressiveBonuses.TryGetValue("shardbonus", out float shardBonusMultiplier))
            {
                // The bonus per step is scaled by the tier and truncated, and the shard modifier
                // is not applied to it; for example 1.5*3=4.5 becomes 4. A zero or negative result
                // pays nothing.
                int progressiveBonus = (int)(shardBonusMultiplier * variant);
                if (progressiveBonus > 0)
                {
                    progressionSystem.AddCurrency(playerUid, currencyKey, progressiveBonus);
                    shardDetails.Add($"progressive bonus {progressiveBonus}");
                }
            }

            // The log lists each shard step separately, in the same order in which it was paid.
            RewardLog.ReceivedByUid(
                playerUid,
                "Boss kill",
                $"{currencyKey} ({string.Join(", ", shardDetails)}), {repReward} reputation",
                $"boss {bossKey}, tier {variant}");
        }

        /// <summary>
        /// Reputation reaches the player only while they are online; for an offline player this
        /// returns without effect, even though their currency was already credited. Each key is set
        /// to its current value plus the amount, so an amount of zero or less is skipped early.
        /// </summary>
        private void AddReputationToReputationSystem(string playerUid, int amount)
        {
            if (amount <= 0 || sapi == null || config == null)
            {
                return;
            }

            IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity == null)
            {
                return;
            }

            ReputationSystem reputation = sapi.ModLoader.GetModSystem<ReputationSystem>();
            if (reputation == null)
            {
                return;
            }

            string repKey = config.ReputationKey;
            if (!string.IsNullOrWhiteSpace(repKey))
            {
                int current = reputation.GetReputationValue(player, ReputationScope.Npc, repKey);
                reputation.ApplyReputationChange(sapi, player, ReputationScope.Npc, repKey, current + amount, true);
            }

            string npcRepKey = config.NpcReputationKey;
            // The NPC key is skipped when it matches the main key regardless of case, so one kill
            // cannot raise the same reputation twice.
            if (!string.IsNullOrWhiteSpace(npcRepKey) && !string.Equals(npcRepKey, repKey, StringComparison.OrdinalIgnoreCase))
            {
                int current = reputation.GetReputationValue(player, ReputationScope.Npc, npcRepKey);
                reputation.ApplyReputationChange(sapi, player, ReputationScope.Npc, npcRepKey, current + amount, true);
            }
        }

        /// <summary>
        /// Like reputation, rune currency needs the player online and the rune mod system loaded;
        /// otherwise nothing is awarded and no error is raised.
        /// </summary>
        private void AwardRuneCurrencyForBossKill(string playerUid, string bossKey, int variant)
        {
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(bossKey))
            {
                return;
            }

            IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity == null)
            {
                return;
            }

            RuneSystem runes = sapi.ModLoader.GetModSystem<RuneSystem>();
            if (runes == null)
            {
                return;
            }

            // The third argument is always passed as null.
            runes.AwardBossKillCurrency(player, bossKey, null, variant);
        }

        /// <summary>
        /// Best results are kept per boss and tier: bossKey "x" at variant 2 is stored under "x:2".
        /// </summary>
        public void RecordBestResult(
            string playerUid,
            string bossKey,
            int variant,
            double durationMinutes,
            int challengeCount,
            bool wasDeathless)
        {
            context?.ProgressionSystem?.RecordBestResult(
                playerUid,
                $"{bossKey}:{variant}",
                durationMinutes,
                challengeCount,
                wasDeathless);
        }

        /// <summary>
        /// There are three sources of the value. Without the native reputation system it reads the
        /// progression cache. For an offline player it reads the cache, taking the larger of the
        /// current and legacy keys. For an online player it migrates legacy values once, then reads
        /// native reputation.
        /// </summary>
        public int GetReputation(string playerUid)
        {
            ReputationSystem reputation = sapi?.ModLoader.GetModSystem<ReputationSystem>();
            PlayerProgressionSystem prog = context?.ProgressionSystem;

            // On this path a blank reputation key is passed straight to the progression system,
            // unlike the paths below.
            if (reputation == null)
                return prog?.GetReputation(playerUid, config?.ReputationKey) ?? 0;

            string repKey = config?.ReputationKey;
            if (string.IsNullOrWhiteSpace(repKey))
                return 0;

            IServerPlayer player = QuestOnlinePlayers.GetByUid(playerUid);
            if (player?.Entity == null)
            {
                // Offline: fall back to the cached progression snapshot,
                // taking the higher of the current and legacy reputation keys.
                int cached = prog?.GetReputation(playerUid, repKey) ?? 0;
                string legacyKey = config?.LegacyReputationKey;
                int cachedLegacy = string.IsNullOrWhiteSpace(legacyKey) ? 0 : (prog?.GetReputation(playerUid, legacyKey) ?? 0);
                return Math.Max(cached, cachedLegacy);
            }

            // The migration runs before the read, so the very first read for an online player
            // already returns the merged value.
            SyncLegacyTrialReputationOnce(player, repKey, reputation);
            return reputation.GetReputationValue(player, ReputationScope.Npc, repKey);
        }

        private void SyncLegacyTrialReputationOnce(IServerPlayer player, string repKey, ReputationSystem repSystem)
        {
            SyncLegacyReputationOnce(player, repKey, config?.LegacyReputationKey, repSystem, context?.ProgressionSystem);
        }
        /// <summary>
        /// Raises native reputation to the highest of native, legacy cached and current cached
        /// values, and never lowers it. Example: native 40, legacy 70 and cached 10 set native to
        /// 70. Both cached values are cleared afterwards, so the offline fallback in GetReputation
        /// reads 0 for them from then on.
        /// </summary>
        internal static void SyncLegacyReputationOnce(IServerPlayer player, string repKey, string legacyKey, ReputationSystem repSystem, PlayerProgressionSystem prog)
        {
            if (player?.Entity == null) return;

            if (string.IsNullOrWhiteSpace(legacyKey)) return;

            // The flag name includes the legacy key, so configuring a different legacy key starts
            // a new migration for every player.
            string migrationAttr = "brinevan:legacyrep-synced-v2:" + legacyKey;
            if (player.Entity.WatchedAttributes.GetBool(migrationAttr, false)) return;

            if (prog != null)
            {
                int legacyRep = prog.GetReputation(player.PlayerUID, legacyKey);
                int currentRepKey = prog.GetReputation(player.PlayerUID, repKey);
                int currentNative = repSystem.GetReputationValue(player, ReputationScope.Npc, repKey);
                int mergedValue = Math.Max(currentNative, Math.Max(legacyRep, currentRepKey));

                if (mergedValue > currentNative)
                {
                    repSystem.SetReputationValue(player, ReputationScope.Npc, repKey, mergedValue);
                }

                if (legacyRep > 0) prog.ClearReputation(player.PlayerUID, legacyKey);
                if (currentRepKey > 0) prog.ClearReputation(player.PlayerUID, repKey);
            }

            // The flag is set even when prog is null, so in that case the migration is marked done
            // without anything being merged.
            player.Entity.SetAndMarkDirty(migrationAttr, true);
        }

        /// <summary>
        /// Reads the cached progression currency for the configured key and returns 0 when the
        /// context or the system is missing.
        /// </summary>
        public int GetCurrency(string playerUid)
        {
            return context?.ProgressionSystem?.GetCurrency(playerUid, config?.CurrencyKey) ?? 0;
        }

        /// <summary>
        /// Only EncounterModeConfig carries ranks; a null rank list on it becomes an empty list.
        /// </summary>
        public IReadOnlyList<RankDefinition> GetRanks()
        {
            // Only mode configs carry ranks
            if (config is EncounterModeConfig mode)
                return mode.ranks ?? new List<RankDefinition>();
            return Array.Empty<RankDefinition>();
        }

        /// <summary>
        /// Returns an empty string when there are no ranks, and also when the progression system is
        /// unavailable.
        /// </summary>
        public string GetRankName(string playerUid)
        {
            IReadOnlyList<RankDefinition> ranks = GetRanks();
            if (ranks == null || ranks.Count == 0)
            {
                return "";
            }

            int reputation = GetReputation(playerUid);
            return context?.ProgressionSystem?.GetRankName(reputation, ranks.ToList()) ?? "";
        }

        /// <summary>
        /// Ranks are sorted by required reputation: reaching the second rank unlocks tier 2 and the
        /// third unlocks tier 3, and tier 3 is the cap however many ranks exist. Example: with
        /// thresholds 0, 100 and 250, reputation 120 gives tier 2. With fewer than two ranks every
        /// player gets tier 1.
        /// </summary>
        public int GetMaxAccessibleTier(string playerUid)
        {
            IReadOnlyList<RankDefinition> ranks = GetRanks();
            if (ranks == null || ranks.Count < 2)
            {
                return 1;
            }

            int reputation = GetReputation(playerUid);
            List<RankDefinition> sorted = ranks.OrderBy(r => r.requiredReputation).ToList();
            if (sorted.Count >= 3 && reputation >= sorted[2].requiredReputation) return 3;
            if (sorted.Count >= 2 && reputation >= sorted[1].requiredReputation) return 2;
            return 1;
        }

        /// <summary>
        /// Nothing is registered when both open counts are zero or negative; null prefixes and
        /// display-name keys are passed on as empty strings.
        /// </summary>
        public virtual void RegisterPityDefinitions()
        {
            if (context?.PitySystem == null || config == null)
            {
                return;
            }

            int radiantPity = config.PityRadiantOpens;
            int abyssalPity = config.PityAbyssalOpens;
            if (radiantPity <= 0 && abyssalPity <= 0)
            {
                return;
            }

            string definitionPrefix = config.PityDefinitionPrefix ?? "";
            string radiantName = config.PityRadiantDisplayNameKey ?? "";
            string abyssalName = config.PityAbyssalDisplayNameKey ?? "";

            context.PitySystem.RegisterPityDefinitions(
                definitionPrefix,
                radiantPity,
                abyssalPity,
                radiantName,
                abyssalName);
        }

        /// <summary>
        /// The step size is fixed at 5. The step percent is multiplied by 100, so 0.05 becomes 5
        /// for both hpmult and damagemult. The shardbonus entry is the per-step value that
        /// ProcessBossKill multiplies by the tier.
        /// </summary>
        protected virtual void RegisterProgressiveDefinitions()
        {
            if (context?.ProgressiveSystem == null || config == null)
            {
                return;
            }

            string definitionId = config.ProgressiveDefinitionId;
            if (string.IsNullOrWhiteSpace(definitionId))
            {
                return;
            }

            context.ProgressiveSystem.RegisterDefinition(new ProgressiveDefinition
            {
                definitionId = definitionId,
                stepSize = 5,
                maxSteps = config.ProgressiveMaxSteps,
                formula = "linear",
                bonusesPerStep = new Dictionary<string, float>
                {
                    ["hpmult"] = config.ProgressiveStepPercent * 100f,
                    ["damagemult"] = config.ProgressiveStepPercent * 100f,
                    ["shardbonus"] = config.ProgressiveShardBonusPerStep
                }
            });
        }

        /// <summary>
        /// Loads every JSON asset under config/progression and routes it by its lowercased
        /// location. A location containing "pity" is checked first, so a path that also contains
        /// "progressive" counts as pity; other assets are ignored. The inner try lets one bad file
        /// fail without stopping the others, and the outer try covers the asset scan itself.
        /// </summary>
        public virtual void LoadProgressionConfigs()
        {
            if (sapi == null)
            {
                return;
            }

            try
            {
                List<ModAsset<JObject>> assets = ModAssetLoader.LoadAll<JObject>(
                    sapi,
                    "config/progression");

                foreach (ModAsset<JObject> asset in assets)
                {
                    try
                    {
                        string location = asset.Location.ToString().ToLowerInvariant();
                        JObject root = asset.Value;
                        if (root == null)
                        {
                            continue;
                        }

                        if (location.Contains("pity"))
                        {
                            // Each file must hold a top-level "definitions" array; if it is
                            // missing the result is null and the file is skipped.
                            var defs = root["definitions"]?.ToObject<List<PityDefinition>>();
                            if (defs != null)
                            {
                                foreach (PityDefinition def in defs)
                                {
                                    // Null entries are skipped, and when there is no context or
                                    // pity system the definitions are simply dropped.
                                    if (def != null) context?.PitySystem?.RegisterDefinition(def);
                                }
                            }
                        }
                        else if (location.Contains("progressive"))
                        {
                            var defs = root["definitions"]?.ToObject<List<ProgressiveDefinition>>();
                            if (defs != null)
                            {
                                foreach (ProgressiveDefinition def in defs)
                                {
                                    // Same handling as the pity branch, but the definitions go to
                                    // the progressive difficulty system.
                                    if (def != null) context?.ProgressiveSystem?.RegisterDefinition(def);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The warning names the asset's location, so the failing file can be
                        // identified while the other files still load.
                        QuestLog.Warning(
                            "encounter/combat",
                            "[EncounterProgressionBridge] Failed to load progression config from {0}: {1}",
                            asset.Location,
                            ex);
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning(
                    "encounter/combat",
                    "[EncounterProgressionBridge] Failed to scan progression configs: {0}",
                    ex);
            }
        }
    }

    /// <summary>
    /// Shared session-level progression context for encounter systems.
    /// Modes can expose the fields they care about while still keeping a
    /// consistent place to pass common combat progression managers around.
    /// </summary>
    public class EncounterProgressionContext
    {
        /// <summary>
        /// These are public fields, and the bridge reads them through the context on every call, so
        /// swapping a system in takes effect on the next call.
        /// </summary>
        public PlayerProgressionSystem ProgressionSystem;
        public PitySystem PitySystem;
        public ProgressiveDifficultySystem ProgressiveSystem;
        public TemporaryModifierSystem ModifierSystem;
        public CaseProgressionSystem CaseProgressionSystem;

        public EncounterProgressionContext(
            PlayerProgressionSystem progressionSystem,
            PitySystem pitySystem,
            ProgressiveDifficultySystem progressiveSystem,
            TemporaryModifierSystem modifierSystem,
            CaseProgressionSystem caseProgressionSystem = null)
        {
            ProgressionSystem = progressionSystem;
            PitySystem = pitySystem;
            ProgressiveSystem = progressiveSystem;
            ModifierSystem = modifierSystem;
            CaseProgressionSystem = caseProgressionSystem;
        }

        /// <summary>
        /// Saves only the pity, progressive and case systems; the player progression and modifier
        /// systems are not saved by this method.
        /// </summary>
        public virtual void Save()
        {
            PitySystem?.Save();
            ProgressiveSystem?.Save();
            CaseProgressionSystem?.Save();
        }
    }

    /// <summary>
    /// Reusable quest lifecycle helper for encounter-driven quest modes.
    ///
    /// This intentionally stops at shared lifecycle plumbing: it owns quest
    /// event subscription/cleanup and common session cleanup, while leaving
    /// modes to inject the mode-specific lookup/HUD/challenge functions they
    /// already use.
    /// </summary>
    public class EncounterQuestLifecycleBridge : IDisposable
    {
        protected readonly ICoreServerAPI sapi;
        protected readonly EncounterDefinition definition;
        /// <summary>
        /// Used without a null check in every handler, so an instance manager must be supplied.
        /// </summary>
        protected readonly EncounterFightInstanceManager instances;
        protected readonly EncounterChallengeManager challengeManager;
        protected readonly string attrPrefix;
        protected readonly Func<string, IEncounterBossEntry> findBoss;
        protected readonly Func<string, (string bossKey, int variant)?> findBossByQuestId;
        /// <summary>
        /// The mode supplies these delegates; each one is called through a null-conditional, so any
        /// of them may be left out.
        /// </summary>
        protected Action<IServerPlayer, string, int, string> rollChallengesForPlayer;
        protected Func<string, string, List<EncounterChallengeCondition>> getRolledChallenges;
        protected Action<string, string> clearRolledChallenges;
        protected Action<string, string> removeHudForPlayer;
        protected Func<int, bool> variantFilter;
        protected Action<string> markDirtyForPlayer;
        protected Action<IServerPlayer, EncounterFightInstance> saveFightInstanceState;
        /// <summary>
        /// Holds every subscription made by Subscribe so Dispose can release them all together.
        /// </summary>
        private readonly List<ArcanumLib.Events.EventBusSubscription> _subscriptions = new List<ArcanumLib.Events.EventBusSubscription>();
        private bool disposed;

        public EncounterQuestLifecycleBridge(
            ICoreServerAPI sapi,
            EncounterDefinition definition,
            EncounterFightInstanceManager instances,
            EncounterChallengeManager challengeManager,
            string attrPrefix,
            Func<string, IEncounterBossEntry> findBoss,
            Func<string, (string bossKey, int variant)?> findBossByQuestId,
            Action<IServerPlayer, string, int, string> rollChallengesForPlayer,
            Func<string, string, List<EncounterChallengeCondition>> getRolledChallenges,
            Action<string, string> clearRolledChallenges,
            Action<string, string> removeHudForPlayer = null,
            Func<int, bool> variantFilter = null,
            Action<string> markDirtyForPlayer = null,
            Action<IServerPlayer, EncounterFightInstance> saveFightInstanceState = null)
        {
            this.sapi = sapi;
            this.definition = definition;
            this.instances = instances;
            this.challengeManager = challengeManager;
            this.attrPrefix = attrPrefix;
            this.findBoss = findBoss;
            this.findBossByQuestId = findBossByQuestId;
            this.rollChallengesForPlayer = rollChallengesForPlayer;
            this.getRolledChallenges = getRolledChallenges;
            this.clearRolledChallenges = clearRolledChallenges;
            this.removeHudForPlayer = removeHudForPlayer;
            this.variantFilter = variantFilter;
            this.markDirtyForPlayer = markDirtyForPlayer;
            this.saveFightInstanceState = saveFightInstanceState;
        }

        /// <summary>
        /// Handlers run only after this is called. Calling it twice registers each handler twice,
        /// and Dispose releases all of them.
        /// </summary>
        public void Subscribe()
        {
            _subscriptions.Add(QuestEvents.Subscribe<Events.QuestEvent>("quest.accepted", OnQuestAccepted));
            _subscriptions.Add(QuestEvents.Subscribe<Events.QuestEvent>("quest.completed", OnQuestCompleted));
            _subscriptions.Add(QuestEvents.Subscribe<Events.QuestEvent>("quest.removed", OnQuestRemoved));
            _subscriptions.Add(QuestEvents.Subscribe<Events.PlayerDeathEvent>("player.death", OnPlayerDeath));
        }

        /// <summary>
        /// The flag makes repeated calls harmless; the list is cleared once the subscriptions are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var sub in _subscriptions)
                sub.Dispose();
            _subscriptions.Clear();
        }

        /// <summary>
        /// Accept events for players who are not online are ignored.
        /// </summary>
        public void OnQuestAccepted(Events.QuestEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid) || string.IsNullOrWhiteSpace(ev.QuestId)) return;
            IServerPlayer player = QuestOnlinePlayers.GetByUid(ev.PlayerUid);
            if (player == null) return;
            OnQuestAccepted(player, ev.QuestId);
        }

        /// <summary>
        /// A finished instance is thrown away together with its rolled challenges, so accepting
        /// again starts a fresh fight. A soft-reset instance is reset in place, and otherwise one
        /// is fetched or created. Kill credits are then cleared, challenges are reused or rolled,
        /// and the instance is configured, the player registered, its state saved and the player
        /// marked dirty.
        /// </summary>
        public virtual void OnQuestAccepted(IServerPlayer player, string questId)
        {
            if (player == null || string.IsNullOrWhiteSpace(questId)) return;

            (string bossKey, int variant)? resolved = findBossByQuestId?.Invoke(questId);
            if (!resolved.HasValue) return;
            string bossKey = resolved.Value.bossKey;
            int variant = resolved.Value.variant;
            // Lets a mode handle only some tiers; tiers the filter rejects are left untouched.
            if (variantFilter != null && !variantFilter(variant)) return;

            EncounterFightInstance instance = instances.TryGet(questId, player.PlayerUID);
            if (instance?.Finished == true)
            {
                instances.Remove(questId, player.PlayerUID);
                clearRolledChallenges?.Invoke(player.PlayerUID, questId);
                instance = null;
            }

            if (instance?.SoftResetted == true)
                instance.Reset();

            EncounterFightInstance sessionInstance = instance
                ?? instances.GetOrCreate(questId, player.PlayerUID, bossKey, variant);
            if (sessionInstance == null) return;

            ClearKillCredits(player, bossKey);

            List<EncounterChallengeCondition> rolled = getRolledChallenges?.Invoke(player.PlayerUID, questId)
                ?? new List<EncounterChallengeCondition>();
            // Rolling returns nothing, so the challenges are read again afterwards; if rolling
            // yields none, the instance gets an empty list.
            if (rolled.Count == 0)
            {
                rollChallengesForPlayer?.Invoke(player, questId, variant, bossKey);
                rolled = getRolledChallenges?.Invoke(player.PlayerUID, questId)
                    ?? new List<EncounterChallengeCondition>();
            }

            sessionInstance.RolledChallenges = rolled;
            IEncounterBossEntry boss = findBoss?.Invoke(bossKey);
            challengeManager?.ConfigureInstance(sessionInstance, boss, variant);
            challengeManager?.RegisterParticipant(sessionInstance, player.PlayerUID);
            saveFightInstanceState?.Invoke(player, sessionInstance);
            markDirtyForPlayer?.Invoke(player.PlayerUID);
        }

        /// <summary>
        /// The boss key is taken before the instance is removed, because it is needed to clear kill
        /// credits. Credits are cleared only when the player is online and an instance existed. The
        /// HUD and rolled challenges are always cleared.
        /// </summary>
        public void OnQuestCompleted(Events.QuestEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid) || string.IsNullOrWhiteSpace(ev.QuestId)) return;
            IServerPlayer player = QuestOnlinePlayers.GetByUid(ev.PlayerUid);

            EncounterFightInstance instance = instances.TryGet(ev.QuestId, ev.PlayerUid);
            string bossKey = instance?.BossKey;
            if (instance != null)
            {
                instance.StatusBoard.ClearPlayer(ev.PlayerUid);
                instances.Remove(ev.QuestId, ev.PlayerUid);
            }

            if (player != null && !string.IsNullOrWhiteSpace(bossKey))
                ClearKillCredits(player, bossKey);

            removeHudForPlayer?.Invoke(ev.PlayerUid, ev.QuestId);
            clearRolledChallenges?.Invoke(ev.PlayerUid, ev.QuestId);
        }

        /// <summary>
        /// Does the same cleanup as the event handler, but for a player already resolved by the
        /// caller, so kill credits are cleared whenever an instance existed.
        /// </summary>
        public virtual void OnQuestCompleted(IServerPlayer player, string questId)
        {
            if (player == null || string.IsNullOrWhiteSpace(questId)) return;

            EncounterFightInstance instance = instances.TryGet(questId, player.PlayerUID);
            string bossKey = instance?.BossKey;
            int variant = instance?.Variant ?? 0;
            if (instance != null)
            {
                instance.StatusBoard.ClearPlayer(player.PlayerUID);
                instances.Remove(questId, player.PlayerUID);
            }

            if (!string.IsNullOrWhiteSpace(bossKey))
                ClearKillCredits(player, bossKey);

            removeHudForPlayer?.Invoke(player.PlayerUID, questId);
            clearRolledChallenges?.Invoke(player.PlayerUID, questId);
        }

        /// <summary>
        /// Unlike completion, removal leaves the player's kill-credit attributes in place.
        /// </summary>
        public virtual void OnQuestRemoved(Events.QuestEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid) || string.IsNullOrWhiteSpace(ev.QuestId)) return;

            EncounterFightInstance instance = instances.TryGet(ev.QuestId, ev.PlayerUid);
            if (instance != null)
            {
                instance.StatusBoard.ClearPlayer(ev.PlayerUid);
                instances.Remove(ev.QuestId, ev.PlayerUid);
            }

            removeHudForPlayer?.Invoke(ev.PlayerUid, ev.QuestId);
            clearRolledChallenges?.Invoke(ev.PlayerUid, ev.QuestId);
        }

        /// <summary>
        /// A player can be a participant in several running instances; each started, unfinished one
        /// with a session records zero health for them and receives a PlayerDeath combat event.
        /// </summary>
        public virtual void OnPlayerDeath(Events.PlayerDeathEvent ev)
        {
            if (ev == null || string.IsNullOrWhiteSpace(ev.PlayerUid)) return;

            foreach (EncounterFightInstance instance in instances.GetAll())
            {
                if (instance == null || !instance.Started || instance.Finished || instance.Session == null)
                    continue;
                if (!instance.Session.GetParticipantUids().Contains(ev.PlayerUid)) continue;

                instance.Session.LastKnownHealthByPlayer[ev.PlayerUid] = 0f;
                challengeManager?.DispatchEvent(instance, new VsQuest.Systems.Combat.CombatEvent(
                    VsQuest.Systems.Combat.CombatEventType.PlayerDeath,
                    ev.PlayerUid,
                    0f));
            }
        }

        /// <summary>
        /// Credit and tier are stored as watched attributes at "prefix:lastKillCredit:boss" and
        /// "prefix:lastKillTier:boss". Each path is marked dirty after removal so the removal is
        /// synchronised. An empty prefix or boss key skips all of this.
        /// </summary>
        protected virtual void ClearKillCredits(IServerPlayer player, string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey) || string.IsNullOrEmpty(attrPrefix)) return;

            var watched = player.Entity?.WatchedAttributes;
            if (watched == null) return;

            string creditPath = attrPrefix + ":lastKillCredit:" + bossKey;
            string tierPath = attrPrefix + ":lastKillTier:" + bossKey;
            watched.RemoveAttribute(creditPath);
            watched.RemoveAttribute(tierPath);
            watched.MarkPathDirty(creditPath);
            watched.MarkPathDirty(tierPath);
        }
    }

    /// <summary>
    /// Supplies the keys, reward amounts and definition settings that EncounterProgressionBridge
    /// reads for one mode.
    /// </summary>
    public interface IEncounterProgressionConfig
    {
        string ReputationKey { get; }
        string CurrencyKey { get; }
        string NpcReputationKey { get; }
        string ProgressiveDefinitionId { get; }
        int ProgressiveMaxSteps { get; }
        float ProgressiveStepPercent { get; }
        float ProgressiveShardBonusPerStep { get; }
        int PityRadiantOpens { get; }
        int PityAbyssalOpens { get; }
        string PityDefinitionPrefix { get; }
        string PityRadiantDisplayNameKey { get; }
        string PityAbyssalDisplayNameKey { get; }
        string LegacyReputationKey { get; }

        int GetBaseReward(int variant);
        int GetChallengeReward(int variant);
        /// <summary>
        /// Unless an implementation overrides it, the kill reputation reward equals the base shard
        /// reward for the tier.
        /// </summary>
        int GetReputationReward(int variant) => GetBaseReward(variant);
    }
}
