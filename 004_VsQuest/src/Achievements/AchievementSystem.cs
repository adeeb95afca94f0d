using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json.Linq;
using ArcanumLib;
using ArcanumLib.Assets;
using ArcanumLib.Common;
using ArcanumLib.PlayerTransfer;
using VsQuest.Gui.Overlays;
using VsQuest.Services;
using VsQuest.Systems;
using VsQuest.Systems.Currencies;
using VsQuest.Systems.Database;
using VsQuest.Systems.Immersion;
using VsQuest.Systems.PlayerSettings;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest.Achievements
{
    public class AchievementSystem : ModSystem
    {
        private const string StorageKey          = "vsquest:ach";
        private const string GlobalStatsKey      = "vsquest:ach:global";
        private const string LeaderboardKey      = "vsquest:ach:leaderboard";
        private const string LeaderboardNamesKey = "vsquest:ach:leaderboard-names";
        private const string StreakKey            = "vsquest:ach:streaks";
        private const string CollectionKey        = "vsquest:ach:collections";
        private const string CollectionMilestoneKey = "vsquest:collectionmilestones";  // fired seal milestone rewards: collId -> { "<percent>": true }
        private const string ShowcaseKey          = "vsquest:ach:showcase";
        private const string ShowcaseStoreKey      = "vsquest:ach:showcase:store"; // world-save persistence of public showcase selections
        private const string CommunityKey        = "vsquest:ach:community";
        private const string TierKey             = "vsquest:ach:tiers";

        private readonly Dictionary<string, AchievementDef> registry = new Dictionary<string, AchievementDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AchievementCollection> collections = new Dictionary<string, AchievementCollection>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, HashSet<string>> globalStats = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> leaderboard = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> leaderboardNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> communityProgress = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<string>> showcaseStore = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> communityUnlocked = new(StringComparer.OrdinalIgnoreCase);

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private QuestSystem questSystem;
        private IServerNetworkChannel serverCh;
        private IClientNetworkChannel clientCh;
        private AchievementEventHandler eventHandler;
        private LeaderboardCheckService leaderboardCheckService;
        private RewardHandler rewardHandler;
        private VsQuestSyncService dbSyncService;

        public static readonly int[] PointsByRarity = { 5, 10, 25, 50, 100, 200, 400 };

        private readonly Dictionary<string, bool>   clientUnlocked   = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int>    clientProgress    = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AchievementDefDto> clientCatalog = new(StringComparer.OrdinalIgnoreCase);
        private List<LeaderboardEntry>              clientLeaderboard = new List<LeaderboardEntry>();
        private List<CollectionDto>                 clientCollections = new List<CollectionDto>();
        private Dictionary<string, bool>            clientCollCompleted = new(StringComparer.OrdinalIgnoreCase);
        private List<string>                        clientShowcase = new();
        private Dictionary<string, int>             clientCommunityProgress = new(StringComparer.OrdinalIgnoreCase);
        private int clientPoints, clientRank;
        private Dictionary<string, int>             clientTier = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long>  clientUnlockedAt = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool>  clientRewardsClaimed = new(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Dictionary<string, int>> clientConditionProgress = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> lastUnlockSoundAt = new(StringComparer.OrdinalIgnoreCase);
        private const int UnlockSoundCooldownMs = 300;
        private bool leaderboardLoadFailed;

        // --- Admin commands ---

        public bool AdminUnlock(IServerPlayer player, string id, bool silent = true)
        {
            if (!registry.TryGetValue(id, out var def)) return false;
            Unlock(player, def, silent);
            return true;
        }

        public void AdminReset(IServerPlayer player, string id = null)
        {
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetTreeAttribute(StorageKey);
            if (id != null)
            {
                achTree?.RemoveAttribute(id);
                wa.MarkPathDirty(StorageKey);
            }
            else
            {
                // Clear all achievements
                if (achTree != null)
                {
                    foreach (var key in achTree.Select(kv => kv.Key).ToList())
                        achTree.RemoveAttribute(key);
                }
                wa.MarkPathDirty(StorageKey);
                // Also reset points
                wa.SetInt("vsquest:points", 0);
                wa.MarkPathDirty("vsquest:points");
                // Reset streaks
                var streakTree = wa.GetTreeAttribute(StreakKey);
                if (streakTree != null)
                {
                    foreach (var key in streakTree.Select(kv => kv.Key).ToList())
                        streakTree.RemoveAttribute(key);
                }
                wa.MarkPathDirty(StreakKey);
                // Reset collections
                var collTree = wa.GetTreeAttribute(CollectionKey);
                if (collTree != null)
                {
                    foreach (var key in collTree.Select(kv => kv.Key).ToList())
                        collTree.RemoveAttribute(key);
                }
                wa.MarkPathDirty(CollectionKey);
                // Reset tier state for all achievements
                var tierTree = wa.GetTreeAttribute(TierKey);
                if (tierTree != null)
                {
                    foreach (var key in tierTree.Select(kv => kv.Key).ToList())
                        tierTree.RemoveAttribute(key);
                }
                wa.MarkPathDirty(TierKey);
                // Clear leaderboard points for this player
                if (leaderboard.ContainsKey(player.PlayerUID))
                {
                    leaderboard[player.PlayerUID] = 0;
                    SaveLeaderboard();
                }
            }
            SendFullSync(player);
        }

        public AchievementEventHandler Events => eventHandler;

        public IEnumerable<string> GetAllIds() => registry.Keys.ToList();

        public AchievementDef GetDef(string id) => registry.TryGetValue(id, out var d) ? d : null;

        public IReadOnlyList<AchievementDef> GetDiscoverableAchievements()
        {
            return registry.Values.Where(d => d.discoverable).OrderBy(d => d.id).ToList();
        }

        public IReadOnlyDictionary<string, AchievementCollection> ServerCollections => collections;

        // --- Admin command handlers ---

        public bool AdminCompleteSeal(IServerPlayer player, string sealId)
        {
            if (!collections.TryGetValue(sealId, out var coll)) return false;

            foreach (var achId in coll.achievements)
            {
                if (registry.TryGetValue(achId, out var def) && !IsUnlocked(player, achId))
                    Unlock(player, def, silent: true);
            }

            if (!IsCollectionDone(player, coll.id))
            {
                MarkCollectionDone(player, coll.id);
                AddPoints(player, coll.bonusPoints);
                if (coll.rewards != null) rewardHandler.Grant(player, coll.rewards);
                if (!string.IsNullOrWhiteSpace(coll.titleReward))
                {
                    var titleSys = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true);
                    titleSys?.UnlockTitle(player, coll.titleReward);
                }
            }
            CheckMilestones(player, coll);

            SendFullSync(player);
            return true;
        }

        public bool AdminCompleteAllSeals(IServerPlayer player)
        {
            var anyComplete = false;
            foreach (var coll in collections.Values)
            {
                if (!coll.isSeal) continue;
                foreach (var achId in coll.achievements)
                {
                    if (registry.TryGetValue(achId, out var def) && !IsUnlocked(player, achId))
                        Unlock(player, def, silent: true);
                }
                if (!IsCollectionDone(player, coll.id))
                {
                    MarkCollectionDone(player, coll.id);
                    AddPoints(player, coll.bonusPoints);
                    if (coll.rewards != null) rewardHandler.Grant(player, coll.rewards);
                    if (!string.IsNullOrWhiteSpace(coll.titleReward))
                    {
                        var titleSys = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true);
                        titleSys?.UnlockTitle(player, coll.titleReward);
                    }
                }
                CheckMilestones(player, coll);
                anyComplete = true;
            }
            SendFullSync(player);
            return anyComplete;
        }

        public string ExportPlayerAchievements(IServerPlayer player)
        {
            if (player == null) return null;
            var export = new PlayerAchievementExport
            {
                playerUid = player.PlayerUID,
                playerName = player.PlayerName,
                points = GetPoints(player),
                achievements = new List<AchievementExportEntry>(),
                collections = new List<CollectionExportEntry>(),
                communityProgress = new Dictionary<string, int>(communityProgress)
            };

            foreach (var def in registry.Values)
            {
                var unlocked = IsUnlocked(player, def.id);
                var progress = GetProgress(player, def.id);
                var tier = GetTier(player, def.id);
                var entry = new AchievementExportEntry
                {
                    id = def.id,
                    title = def.title,
                    description = def.description,
                    rarity = def.rarity.ToString(),
                    unlocked = unlocked,
                    progress = progress,
                    tier = tier,
                    isCommunity = def.isCommunity
                };
                if (unlocked)
                {
                    var wa = player.Entity.WatchedAttributes;
                    var achTree = wa.GetTreeAttribute(StorageKey);
                    entry.unlockedAt = achTree?.GetTreeAttribute(def.id)?.GetLongSafe("unlockedAt") ?? 0;
                }
                if (def.conditions != null && def.conditions.Count > 0)
                {
                    entry.conditionProgress = GetConditionProgress(player, def.id);
                }
                export.achievements.Add(entry);
            }

            foreach (var coll in collections.Values)
            {
                export.collections.Add(new CollectionExportEntry
                {
                    id = coll.id,
                    title = coll.title,
                    completed = IsCollectionDone(player, coll.id),
                    isSeal = coll.isSeal
                });
            }

            export.globalStats = globalStats.ToDictionary(kv => kv.Key, kv => kv.Value.Count);

            return JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
        }

        public string ExportCatalog()
        {
            var catalog = new
            {
                achievements = registry.Values.Select(d => new
                {
                    id = d.id,
                    title = d.title,
                    description = d.description,
                    icon = d.icon,
                    category = d.category,
                    rarity = d.rarity.ToString(),
                    threshold = d.threshold,
                    points = d.customPoints ?? PointsByRarity[(int)d.rarity],
                    secret = d.secret,
                    repeatable = d.repeatable,
                    streakRequired = d.streakRequired,
                    isCommunity = d.isCommunity,
                    prerequisite = d.prerequisite,
                    hasTiers = d.tiers != null && d.tiers.Count > 0,
                    tiers = d.tiers?.Select(t => new
                    {
                        threshold = t.threshold,
                        rarity = t.rarity.ToString(),
                        label = t.label
                    }).ToList(),
                    conditions = d.conditions?.Select(c => new
                    {
                        trigger = c.triggerEvent,
                        code = c.triggerCode,
                        threshold = c.threshold
                    }).ToList()
                }).ToList(),
                collections = collections.Values.Select(c => new
                {
                    id = c.id,
                    title = c.title,
                    description = c.description,
                    icon = c.icon,
                    isSeal = c.isSeal,
                    sealIcon = c.sealIcon,
                    bonusPoints = c.bonusPoints,
                    achievements = c.achievements,
                    requiredTiers = c.requiredTiers
                }).ToList(),
                communityProgress = new Dictionary<string, int>(communityProgress),
                globalCounts = globalStats.ToDictionary(kv => kv.Key, kv => kv.Value.Count)
            };
            return JsonSerializer.Serialize(catalog, new JsonSerializerOptions { WriteIndented = true });
        }

        public string ExportLeaderboard(int topN = 100)
        {
            var top = GetTopPlayers(topN);
            return JsonSerializer.Serialize(top, new JsonSerializerOptions { WriteIndented = true });
        }

        public int ImportPlayerAchievements(IServerPlayer player, string json)
        {
            if (player == null || string.IsNullOrWhiteSpace(json)) return 0;
            try
            {
                var export = JsonSerializer.Deserialize<PlayerAchievementExport>(json);
                if (export == null) return 0;
                var imported = 0;
                foreach (var entry in export.achievements)
                {
                    if (!registry.TryGetValue(entry.id, out var def)) continue;
                    if (entry.unlocked && !IsUnlocked(player, entry.id))
                    {
                        Unlock(player, def, silent: true);
                        imported++;
                    }
                    if (entry.progress > 0)
                        SetProgress(player, entry.id, entry.progress);
                    if (entry.tier > 0)
                        SetTier(player, entry.id, entry.tier);
                }
                SendFullSync(player);
                return imported;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-events", "[AchievementSystem] Failed to import achievements: {0}", ex);
                return 0;
            }
        }

        public class PlayerAchievementExport
        {
            public string playerUid { get; set; }
            public string playerName { get; set; }
            public int points { get; set; }
            public List<AchievementExportEntry> achievements { get; set; } = new();
            public List<CollectionExportEntry> collections { get; set; } = new();
            public Dictionary<string, int> communityProgress { get; set; } = new();
            public Dictionary<string, int> globalStats { get; set; } = new();
        }

        public class AchievementExportEntry
        {
            public string id { get; set; }
            public string title { get; set; }
            public string description { get; set; }
            public string rarity { get; set; }
            public bool unlocked { get; set; }
            public long unlockedAt { get; set; }
            public int progress { get; set; }
            public int tier { get; set; }
            public bool isCommunity { get; set; }
            public Dictionary<string, int> conditionProgress { get; set; }
        }

        public class CollectionExportEntry
        {
            public string id { get; set; }
            public string title { get; set; }
            public bool completed { get; set; }
            public bool isSeal { get; set; }
        }

        private void RegisterCommands()
        {
            sapi.ChatCommands.GetOrCreate("avq")
                .BeginSubCommand("ach")
                    .WithDescription("Achievement admin commands")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("grant")
                        .WithDescription("Grant an achievement to a player by achievement id")
                        .WithArgs(
                            sapi.ChatCommands.Parsers.Word("achievementId"),
                            sapi.ChatCommands.Parsers.OptionalWord("playerName")
                        )
                        .HandleWith(CmdGrantAchievement)
                    .EndSubCommand()
                    .BeginSubCommand("list")
                        .WithDescription("List all registered achievement ids")
                        .HandleWith(CmdListAchievements)
                    .EndSubCommand()
                    .BeginSubCommand("reset")
                        .WithDescription("Reset one achievement (or all with '*') for a player")
                        .WithArgs(
                            sapi.ChatCommands.Parsers.Word("achievementId"),
                            sapi.ChatCommands.Parsers.OptionalWord("playerName")
                        )
                        .HandleWith(CmdResetAchievement)
                    .EndSubCommand()
                    .BeginSubCommand("first")
                        .WithDescription("List one-of-a-kind 'first to earn' claims, or free one: /avq ach first [resetKey]")
                        .WithArgs(sapi.ChatCommands.Parsers.OptionalWord("resetKey"))
                        .HandleWith(args =>
                        {
                            var key = args[0] as string;
                            if (!string.IsNullOrWhiteSpace(key))
                            {
                                rewardHandler.ResetFirstClaim(key);
                                return TextCommandResult.Success($"Claim '{key}' freed — the next player to earn it gets the unique reward.");
                            }
                            var claims = rewardHandler.FirstClaims();
                            if (claims.Count == 0) return TextCommandResult.Success("No first-reward claims yet.");
                            return TextCommandResult.Success(string.Join("\n", claims.Select(kv =>
                                $"{kv.Key}: {sapi.PlayerData.GetPlayerDataByUid(kv.Value)?.LastKnownPlayername ?? kv.Value}")));
                        })
                    .EndSubCommand()
                    .BeginSubCommand("testrewards")
                        .WithDescription("TEST: re-grant N achievements that carry rewards, leaving them unclaimed (drives the profile badge)")
                        .WithArgs(
                            sapi.ChatCommands.Parsers.OptionalInt("count", 3),
                            sapi.ChatCommands.Parsers.OptionalWord("playerName")
                        )
                        .HandleWith(CmdTestRewards)
                    .EndSubCommand()
                    .BeginSubCommand("unlock")
                        .WithDescription("Unlock an achievement for a player: /avq ach unlock <id> [playerName]")
                        .WithArgs(sapi.ChatCommands.Parsers.Word("achievementId"), sapi.ChatCommands.Parsers.OptionalWord("playerName"))
                        .HandleWith(new AchievementCommandHandler(sapi).HandleUnlock)
                    .EndSubCommand()
                    .BeginSubCommand("open")
                        .WithDescription("Open a player's achievements view: /avq ach open [playerName]")
                        .WithArgs(sapi.ChatCommands.Parsers.OptionalWord("playerName"))
                        .HandleWith(new AchievementCommandHandler(sapi).HandleOpen)
                    .EndSubCommand()
                .EndSubCommand()
                .BeginSubCommand("seal")
                    .WithDescription("Seal admin commands")
                    .RequiresPrivilege(Privilege.controlserver)
                    .BeginSubCommand("list").HandleWith(new AchievementCommandHandler(sapi).HandleSealList).EndSubCommand()
                    .BeginSubCommand("complete")
                        .WithArgs(sapi.ChatCommands.Parsers.Word("sealId"), sapi.ChatCommands.Parsers.OptionalWord("playerName"))
                        .HandleWith(new AchievementCommandHandler(sapi).HandleSealComplete)
                    .EndSubCommand()
                    .BeginSubCommand("completeall")
                        .WithArgs(sapi.ChatCommands.Parsers.OptionalWord("playerName"))
                        .HandleWith(new AchievementCommandHandler(sapi).HandleSealCompleteAll)
                    .EndSubCommand()
                .EndSubCommand();
        }

        private TextCommandResult CmdGrantAchievement(TextCommandCallingArgs args)
        {
            var achievementId = args[0] as string;
            var playerName = args[1] as string;

            if (string.IsNullOrWhiteSpace(achievementId))
                return TextCommandResult.Error("Achievement id is required.", "");

            var def = GetDef(achievementId);
            if (def == null)
                return TextCommandResult.Error(
                    $"Achievement '{achievementId}' not found. Use '/ach list' to see all ids.", "");

            IServerPlayer target = null;
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                target = QuestOnlinePlayers.All.OfType<IServerPlayer>().FirstOrDefault(p =>
                    string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    return TextCommandResult.Error($"Player '{playerName}' is not online.", "");
            }
            else
            {
                target = args.Caller.Player as IServerPlayer;
                if (target == null) return TextCommandResult.Error("No target player. Specify a player name or run as a player.", "");
            }

            var ok = AdminUnlock(target, achievementId, silent: false);
            if (ok)
            {
                // Send localized chat message to target
                if (sapi != null)
                {
                    sapi.SendMessage(target, GlobalConstants.InfoLogChatGroup,
                        Lang.Get("brinevan:ach-admin-granted", def.title ?? achievementId), EnumChatType.Notification);
                }
                return TextCommandResult.Success($"Granted '{achievementId}' to {target.PlayerName}.");
            }
            return TextCommandResult.Error($"Failed to grant '{achievementId}' — player may already have it.", "");
        }

        private IServerPlayer ResolveTarget(TextCommandCallingArgs args, string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName)) return args.Caller.Player as IServerPlayer;
            return QuestOnlinePlayers.All.OfType<IServerPlayer>().FirstOrDefault(p =>
                string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase));
        }

        private TextCommandResult CmdResetAchievement(TextCommandCallingArgs args)
        {
            var achievementId = args[0] as string;
            var playerName = args[1] as string;
            var target = ResolveTarget(args, playerName);
            if (target == null) return TextCommandResult.Error("Target player not found/online.", "");

            if (achievementId == "*")
            {
                AdminReset(target, null);
                return TextCommandResult.Success("All achievements reset for " + target.PlayerName + ".");
            }
            else
            {
                if (GetDef(achievementId) == null) return TextCommandResult.Error($"Achievement '{achievementId}' not found.", "");
                AdminReset(target, achievementId);
                return TextCommandResult.Success($"Reset '{achievementId}' for {target.PlayerName}.");
            }
        }

        // Test helper: re-grants the first N registered achievements that actually carry a reward (a
        // reward block or a title), via the admin path so they're unlocked-but-unclaimed and
        // drive the profile's claim-rewards badge, with no in-game triggering required.
        private TextCommandResult CmdTestRewards(TextCommandCallingArgs args)
        {
            var count = Math.Max(1, args[0] as int? ?? 3);
            var target = ResolveTarget(args, args[1] as string);
            if (target == null) return TextCommandResult.Error("Target player not found/online.", "");
            var chosen = GetAllIds().Select(GetDef).Where(d => d != null && AchievementHasRewards(d))
                .OrderBy(d => d.id).Take(count).Select(d => d.id).ToList();
            if (chosen.Count == 0) return TextCommandResult.Error("No achievements with rewards registered.", "");
            foreach (var id in chosen) { AdminReset(target, id); AdminUnlock(target, id, silent: false); }
            return TextCommandResult.Success($"Granted {chosen.Count} rewarded achievement(s) to {target.PlayerName}, unclaimed: {string.Join(", ", chosen)}");
        }

        private TextCommandResult CmdListAchievements(TextCommandCallingArgs args)
        {
            var ids = GetAllIds().OrderBy(id => id).ToList();
            if (ids.Count == 0)
                return TextCommandResult.Success("No achievements registered.");
            var list = string.Join(", ", ids);
            return TextCommandResult.Success($"Achievements ({ids.Count}): {list}");
        }

        // --- Event processing ---

        public void FireEvent(IServerPlayer player, TrackerEvent ev)
        {
            if (player == null || ev == null) return;
            foreach (var def in registry.Values)
            {
                if (def.isCommunity)
                {
                    HandleCommunityEvent(player, def, ev);
                    continue;
                }

                // Auto-detect multi-condition: no top-level triggerEvent but conditions exist
                if ((def.conditions != null && def.conditions.Count > 0)
                    && string.IsNullOrEmpty(def.triggerEvent))
                {
                    if (!IsAvailable(def)) continue;
                    if (!IsPrerequisiteMet(player, def)) continue;
                    HandleMultiCondition(player, def, ev);
                    continue;
                }

                if (!MatchesTrigger(def, ev)) continue;

                if (!IsAvailable(def)) continue;
                if (!IsPrerequisiteMet(player, def)) continue;

                var alreadyUnlocked = IsUnlocked(player, def.id);
                // Tiered definitions are not skipped once unlocked, because the first tier only
                // sets "unlocked" and the later tiers still need events to reach them.
                if (alreadyUnlocked && !def.repeatable && def.tiers == null) continue;
                // Repeatable achievements re-fire only after cooldownSeconds have passed since the
                // stored unlockedAt. A cooldown of 0 lets every matching event unlock again.
                if (alreadyUnlocked && def.repeatable && !IsCooldownExpired(player, def.id, def.cooldownSeconds)) continue;

                // Streak achievements ignore the event quantity entirely. The event only prompts a
                // check of the current streak, which defaults to the "login" streak type.
                if (def.streakRequired > 0)
                {
                    var streak = GetStreak(player, def.streakType ?? "login");
                    if (streak >= def.streakRequired)
                        Unlock(player, def);
                    continue;
                }

                // Multi-condition: secondary conditions
                if (def.conditions != null && def.conditions.Count > 0)
                {
                    HandleMultiCondition(player, def, ev);
                    continue;
                }

                // Tiered: per-tier progress
                if (def.tiers != null && def.tiers.Count > 0)
                {
                    HandleTiered(player, def, ev);
                    continue;
                }

                // Simple threshold: original behavior
                if (def.threshold > 0)
                {
                    var isPlaytime = ev.Type == "playtime";
                    var isRank     = ev.Type == "leaderrank";
                    var isRep      = ev.Type == "reputation";
                    // Playtime, leader rank and reputation events carry an absolute value, so
                    // progress is replaced by the event quantity. Every other event type carries a
                    // delta that is added to the stored progress. For example, a stored 40 plus a
                    // kill of 3 gives 43, but a playtime event of 120 sets progress to exactly
                    // 120.
                    var newProg    = (isPlaytime || isRank || isRep) ? ev.Quantity : GetProgress(player, def.id) + ev.Quantity;
                    SetProgress(player, def.id, newProg);
                    serverCh?.SendPacket(new ProgressMsg { id = def.id, progress = newProg, threshold = def.threshold }, player);
                    if (newProg >= def.threshold)
                        Unlock(player, def);
                }
                else
                {
                    Unlock(player, def);
                }
            }
        }

        private void HandleCommunityEvent(IServerPlayer player, AchievementDef def, TrackerEvent ev)
        {
            if (!MatchesTrigger(def, ev)) return;
            if (!IsAvailable(def)) return;
            // Once a community goal has unlocked, a non-repeatable one stops counting further
            // events.
            if (communityUnlocked.Contains(def.id) && !def.repeatable) return;

            if (def.threshold > 0)
            {
                // Community progress is one server-wide counter per achievement, shared by every
                // player who contributes.
                var current = communityProgress.GetValueOrDefault(def.id);
                current += ev.Quantity;
                communityProgress[def.id] = current;
                SaveCommunityProgress();

                foreach (var p in QuestOnlinePlayers.All)
                {
                    if (p is not IServerPlayer sp) continue;
                    serverCh?.SendPacket(new ProgressMsg { id = def.id, progress = current, threshold = def.threshold }, sp);
                }

                // The communityUnlocked guard makes the server-wide unlock fire once, even when
                // later events push the counter further past the threshold.
                if (current >= def.threshold && !communityUnlocked.Contains(def.id))
                {
                    communityUnlocked.Add(def.id);
                    SaveCommunityProgress();
                    // Only players online at this moment get unlocked here. Players who join later
                    // pick the achievement up from communityUnlocked during SendFullSync.
                    foreach (var p in QuestOnlinePlayers.All)
                    {
                        if (p is not IServerPlayer sp) continue;
                        if (!IsUnlocked(sp, def.id))
                            Unlock(sp, def);
                    }
                    QuestLog.Important("quests/quest-events", "[vsquest] Community achievement unlocked: {0}", def.id);
                }
            }
            else
            {
                if (!communityUnlocked.Contains(def.id))
                {
                    communityUnlocked.Add(def.id);
                    SaveCommunityProgress();
                    foreach (var p in QuestOnlinePlayers.All)
                    {
                        if (p is not IServerPlayer sp) continue;
                        if (!IsUnlocked(sp, def.id))
                            Unlock(sp, def);
                    }
                }
            }
        }

        private void HandleMultiCondition(IServerPlayer player, AchievementDef def, TrackerEvent ev)
        {
            var alreadyUnlocked = IsUnlocked(player, def.id);
            if (alreadyUnlocked && !def.repeatable) return;

            // Condition progress is keyed "c0", "c1", and so on by index into def.conditions.
            // Reordering the conditions in config therefore reassigns any progress already stored.
            var progress = GetConditionProgress(player, def.id);
            bool anyProgress = false;

            for (int i = 0; i < def.conditions.Count; i++)
            {
                var cond = def.conditions[i];
                // Check if this condition matches the event
                if (!string.Equals(cond.triggerEvent, ev.Type, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrEmpty(cond.triggerCode))
                {
                    // Quest events may carry only a QuestId, so that value stands in for the code
                    // when Code is null.
                    var evCode = ev.Code ?? ev.QuestId;
                    if (evCode == null) continue;
                    // Supports comma-separated match list with wildcard and domain-aware suffix match
                    bool codeMatch = false;
                    var codes = cond.triggerCode.Split(',', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var raw in codes)
                    {
                        var c = raw.Trim();
                        // Wildcard: entire code is "*"
                        if (c == "*") { codeMatch = true; break; }
                        // Exact match
                        if (evCode.Equals(c, StringComparison.OrdinalIgnoreCase)) { codeMatch = true; break; }
                        // Suffix match: "game:awakened-owlbear" matches code "kill:game:awakened-owlbear"
                        if (evCode.EndsWith(":" + c, StringComparison.OrdinalIgnoreCase)) { codeMatch = true; break; }
                        // Variant/family match: the part after the first ':' equals the pattern
                        // or starts with "pattern-" (so "glaceon" matches "game:glaceon-2x3").
                        int colon = evCode.IndexOf(':');
                        if (colon >= 0 && colon < evCode.Length - 1)
                        {
                            string afterDomain = evCode.Substring(colon + 1);
                            if (afterDomain.Equals(c, StringComparison.OrdinalIgnoreCase)
                                || afterDomain.StartsWith(c + "-", StringComparison.OrdinalIgnoreCase))
                            { codeMatch = true; break; }
                        }
                    }
                    if (!codeMatch) continue;
                }
                if (!string.IsNullOrEmpty(cond.triggerExtra))
                {
                    if (cond.triggerExtra.EndsWith("*"))
                    {
                        var prefix = cond.triggerExtra.Substring(0, cond.triggerExtra.Length - 1);
                        if (ev.Extra == null || !ev.Extra.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    else if (!string.Equals(cond.triggerExtra, ev.Extra, StringComparison.OrdinalIgnoreCase)) continue;
                }

                var key = $"c{i}";
                var current = progress.GetValueOrDefault(key);

                // Already satisfied
                if (current >= cond.threshold) continue;

                var newValue = current + ev.Quantity;
                progress[key] = newValue;
                anyProgress = true;

                serverCh?.SendPacket(new ProgressMsg
                {
                    id = def.id,
                    progress = newValue,
                    threshold = cond.threshold,
                    conditionKey = key
                }, player);
            }

            // The unlock check runs only when this event advanced at least one condition. A
            // definition whose thresholds are all already met stays locked until another matching
            // event arrives.
            if (anyProgress)
            {
                SetConditionProgress(player, def.id, progress);

                // Check if ALL conditions are satisfied
                bool allMet = true;
                for (int i = 0; i < def.conditions.Count; i++)
                {
                    var key = $"c{i}";
                    if (progress.GetValueOrDefault(key) < def.conditions[i].threshold)
                    {
                        allMet = false;
                        break;
                    }
                }

                // A repeatable definition that is already unlocked keeps counting progress here
                // but is not unlocked again by this path.
                if (allMet && !alreadyUnlocked)
                    Unlock(player, def);
            }
        }

        private void HandleTiered(IServerPlayer player, AchievementDef def, TrackerEvent ev)
        {
            // The reached tier is -1 until the achievement is unlocked, so the first pass grants
            // from tier 0 upward.
            var currTier = GetReachedTier(player, def.id);
            var maxTier = def.tiers.Count - 1;
            // A non-repeatable definition at its last tier stops tracking progress altogether.
            if (currTier >= maxTier && !def.repeatable) return;

            var isPlaytime = ev.Type == "playtime";
            var isRank     = ev.Type == "leaderrank";
            var isRep      = ev.Type == "reputation";
            var newProg    = (isPlaytime || isRank || isRep) ? ev.Quantity : GetProgress(player, def.id) + ev.Quantity;
            SetProgress(player, def.id, newProg);

            // Determine highest reachable tier
            int highestTier = -1;
            // This scans from the highest tier down and picks the first threshold met. It assumes
            // tier thresholds ascend with the index.
            for (int i = def.tiers.Count - 1; i >= 0; i--)
            {
                if (newProg >= def.tiers[i].threshold)
                {
                    highestTier = i;
                    break;
                }
            }

            if (highestTier < 0)
            {
                // When no tier is reached yet, currTier is -1 and Math.Max clamps the index to 0,
                // so the client is shown the first tier's threshold.
                var maxThreshold = def.tiers[Math.Max(0, currTier)].threshold;
                serverCh?.SendPacket(new ProgressMsg { id = def.id, progress = newProg, threshold = maxThreshold }, player);
                return;
            }

            var nextThreshold = def.tiers[Math.Max(highestTier, currTier)].threshold;
            serverCh?.SendPacket(new ProgressMsg { id = def.id, progress = newProg, threshold = nextThreshold }, player);

            // Newly reached tiers
            if (highestTier > currTier)
            {
                // Every tier that was skipped is paid in order. For example, jumping from tier 0
                // to tier 2 grants the rewards of tiers 1 and 2.
                for (int i = currTier + 1; i <= highestTier; i++)
                {
                    var tier = def.tiers[i];
                    GrantTierRewards(player, def, tier, i);
                }

                SetTier(player, def.id, highestTier);
                // This unlock marks the achievement as owned, but points and rewards are skipped
                // because the per-tier totals below already pay them.
                if (!IsUnlocked(player, def.id))
                    Unlock(player, def, silent: true, skipPointsAndRewards: true);
                // Points are summed over the newly reached tiers only. For example, reaching
                // rarities Rare and Epic in one step adds 25 + 50 = 75. A customPoints value
                // replaces the rarity value for every tier.
                var newTiersPoints = 0;
                for (int i = currTier + 1; i <= highestTier; i++)
                {
                    var tier = def.tiers[i];
                    newTiersPoints += def.customPoints ?? PointsByRarity[(int)tier.rarity];
                }
                AddPoints(player, newTiersPoints);
                var highestTierDef = def.tiers[highestTier];
                var highestLabel = !string.IsNullOrWhiteSpace(highestTierDef.label)
                    ? highestTierDef.label : def.title;
                serverCh?.SendPacket(new UnlockMsg {
                    id = def.id,
                    title = highestLabel,
                    rarity = (int)highestTierDef.rarity,
                    points = newTiersPoints,
                    tier = highestTier,
                    unlockSound = def.unlockSound
                }, player);
                QuestLog.Important("quests/quest-events", "[vsquest] {0} reached tier {1} [{2}] {3}",
                    player.PlayerName, highestTier, highestTierDef.rarity, def.id);
                CheckCollections(player, def.id);
                CheckDependencies(player, def.id);
            }
        }

        private void GrantTierRewards(IServerPlayer player, AchievementDef def, AchievementTier tier, int tierIndex)
        {
            if (tier.rewards != null) rewardHandler.Grant(player, tier.rewards);

            if (!string.IsNullOrWhiteSpace(tier.titleReward))
            {
                var titleSys = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true);
                titleSys?.UnlockTitle(player, tier.titleReward);
            }
        }

        private void Unlock(IServerPlayer player, AchievementDef def, bool silent = false, bool skipPointsAndRewards = false)
        {
            // Repeatable achievements reset their own progress/conditions on each unlock, so the next
            // goal starts from zero. Without this, leftover progress that already satisfies the
            // threshold would trip again the moment the next unlock happens, cascading credit.
            // Non-repeatable achievements keep the leftover as-is.
            if (def.repeatable && IsUnlocked(player, def.id))
                ResetState(player, def.id);

            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetOrAddTreeAttribute(StorageKey);
            var defTree = achTree.GetOrAddTreeAttribute(def.id);
            defTree.SetBool("unlocked", true);
            defTree.SetLong("unlockedAt", System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            wa.MarkPathDirty(StorageKey);

            // A tiered first unlock passes skipPointsAndRewards, which gives 0 points here and
            // suppresses the global broadcast below.
            var points = skipPointsAndRewards ? 0 : def.customPoints ?? PointsByRarity[(int)def.rarity];
            if (!skipPointsAndRewards)
                AddPoints(player, points);

            if (!globalStats.TryGetValue(def.id, out var s))
                globalStats[def.id] = s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The global stats hold a set of UIDs, so repeat unlocks by the same player do not
            // inflate the count and do not trigger a save.
            if (s.Add(player.PlayerUID)) SaveGlobalStats();

            CheckCollections(player, def.id);
            CheckDependencies(player, def.id);

            if (dbSyncService != null)
            {
                // The database receives the definition's threshold as the progress value, not the
                // player's stored progress.
                int achProgress = def.threshold > 0 ? def.threshold : 0;
                dbSyncService.QueueAchievementSync(player.PlayerUID, player.PlayerName, def.id, achProgress, true);
            }

            if (!silent)
            {
                serverCh?.SendPacket(new UnlockMsg {
                    id = def.id,
                    title = def.title,
                    rarity = (int)def.rarity,
                    points = points,
                    tier = GetTier(player, def.id),
                    unlockSound = def.unlockSound
                }, player);
            }

            QuestLog.Important("quests/quest-events", "[vsquest] {0} unlocked [{1}] {2}",
                player.PlayerName, def.rarity, def.id);

            // This relies on enum order: rarity index 5 and above, meaning Mythic and Archaic,
            // counts as epic.
            var isEpic = (int)def.rarity >= 5; // Mythic and above
            // Global chat (when broadcastUnlock is set): mythic and above always, other non-secret ones when enabled in the config
            if (!skipPointsAndRewards && def.broadcastUnlock
                && (isEpic || (!def.secret && ShouldBroadcastAchievement())))
            {
                try
                {
                    var achievementTitle = LocalizationUtils.GetSafe(def.title ?? def.id);
                    var achievementDesc = LocalizationUtils.GetSafe(def.description);
                    // Use the first *non-blank* line of the description, since some descriptions
                    // open with one or more blank lines.
                    if (!string.IsNullOrWhiteSpace(achievementDesc) && !achievementDesc.Equals(def.description, StringComparison.OrdinalIgnoreCase))
                    {
                        // Quotes are escaped because the description is placed inside the
                        // text="..." attribute of the qhover tag.
                        achievementDesc = achievementDesc.Replace("\r", "").Replace("\"", "&quot;");
                        var firstLine = achievementDesc.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim();
                        if (!string.IsNullOrWhiteSpace(firstLine)) achievementDesc = firstLine;
                    }
                    else
                    {
                        achievementDesc = null;
                    }

                    var rarityColor = GetRarityColor(def.rarity);
                    var achTitle = achievementDesc != null
                        ? $"<font color=\"{rarityColor}\"><qhover text=\"{achievementDesc}\">{achievementTitle}</qhover></font>"
                        : $"<font color=\"{rarityColor}\">{achievementTitle}</font>";
                    var playerName = ChatFormatUtil.Font(player.PlayerName, "#ffd75e");

                    var discordTemplate = LocalizationUtils.GetSafe("brinevan:discord-ach-unlocked", player.PlayerName, achievementTitle);
                    // An unresolved Discord template comes back as its own key. In that case the
                    // ordinary broadcast string is used instead.
                    if (string.IsNullOrWhiteSpace(discordTemplate) || discordTemplate.Equals("brinevan:discord-ach-unlocked", StringComparison.OrdinalIgnoreCase))
                        discordTemplate = Lang.Get("brinevan:ach-broadcast", player.PlayerName, achievementTitle);
                    else
                        discordTemplate = discordTemplate.Replace("{0}", player.PlayerName).Replace("{1}", achievementTitle);

                    var info = new DiscordAchievementInfo
                    {
                        PlayerName  = player.PlayerName,
                        Title       = achievementTitle,
                        Description = achievementDesc?.Replace("&quot;", "\""),
                        RarityName  = LocalizationUtils.GetSafe($"brinevan:ach-rarity-{def.rarity.ToString().ToLowerInvariant()}"),
                        ColorRgb    = Convert.ToInt32(rarityColor.TrimStart('#'), 16),
                    };
                    // Send the rich embed first; when it went out on the priority channel the
                    // plain Discord message is omitted.
                    var sentPriority = GlobalChatBroadcastUtil.BroadcastAchievement(info);
                    GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(
                        sapi,
                        sp => ChatFormatUtil.PrefixAlert(LocalizationUtils.GetL(sp.LanguageCode, "brinevan:ach-broadcast", playerName, achTitle)),
                        sentPriority ? null : discordTemplate,
                        EnumChatType.Notification,
                        DiscordBroadcastKind.AchievementUnlocked,
                        new ChatNotifyScope("achievement").With(player.PlayerUID));
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("quests/quest-events", "[AchievementSystem] Failed to broadcast achievement unlock: {0}", ex);
                }
            }
        }

        private static string GetRarityColor(EnumRarity rarity) => rarity switch
        {
            EnumRarity.Common     => "#8f8f8f",
            EnumRarity.Uncommon   => "#77dd77",
            EnumRarity.Rare       => "#5599ff",
            EnumRarity.Epic       => "#aa55ff",
            EnumRarity.Legendary  => "#ffaa00",
            EnumRarity.Mythic     => "#ff3355",
            EnumRarity.Archaic    => "#ff08e8",
            _                     => "#ffffff",
        };

        /// <summary>Whether the core config enables broadcasting achievement unlocks (default: off).</summary>
        private bool ShouldBroadcastAchievement()
        {
            try
            {
                questSystem ??= QuestSystemCache.Get(sapi);
                return questSystem?.CoreConfig?.BroadcastAchievementUnlock ?? false;
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-events", "[AchievementSystem.Core] non-critical operation failed: {0}", ex);
                return false;
            }
        }

        public IReadOnlyDictionary<string, AchievementDef> AchievementRegistry => registry;
        public event Action CatalogUpdated;
        public event Action<AchievementStateChange> StateUpdated;
        public IReadOnlyDictionary<string, bool> ClientUnlocked => clientUnlocked;
        public IReadOnlyDictionary<string, int> ClientProgress => clientProgress;
        public IReadOnlyDictionary<string, AchievementDefDto> ClientCatalog => clientCatalog;
        public IReadOnlyList<LeaderboardEntry> ClientLeaderboard => clientLeaderboard;
        public IReadOnlyList<CollectionDto> ClientCollections => clientCollections;
        public IReadOnlyDictionary<string, bool> ClientCollCompleted => clientCollCompleted;
        public int ClientPoints => clientPoints;
        public int ClientRank => clientRank;
        public IReadOnlyList<string> ClientShowcase => clientShowcase;
        public IReadOnlyDictionary<string, int> ClientCommunityProgress => clientCommunityProgress;
        public IReadOnlyDictionary<string, int> ClientTier => clientTier;
        public IReadOnlyDictionary<string, long> ClientUnlockedAt => clientUnlockedAt;
        public IReadOnlyDictionary<string, bool> ClientRewardsClaimed => clientRewardsClaimed;
        public IReadOnlyDictionary<string, Dictionary<string, int>> ClientConditionProgress => clientConditionProgress;

        public override void Start(ICoreAPI api) => base.Start(api);

        public override void StartClientSide(ICoreClientAPI capi)
        {
            this.capi   = capi;
            clientCh    = capi.Network
                .RegisterChannel(StorageKey)
                .RegisterMessageType<SyncMsg>()
                .RegisterMessageType<UnlockMsg>()
                .RegisterMessageType<ProgressMsg>()
                .RegisterMessageType<CatalogMsg>()
                .RegisterMessageType<RequestMsg>()
                .RegisterMessageType<ShowcaseUpdateMsg>()
                .RegisterMessageType<SealCompletedMsg>()
                .RegisterMessageType<ClaimRewardMsg>()
                .RegisterMessageType<RewardClaimedMsg>()
                .SetMessageHandler<SyncMsg>(OnSync)
                .SetMessageHandler<UnlockMsg>(OnUnlock)
                .SetMessageHandler<ProgressMsg>(OnProgress)
                .SetMessageHandler<CatalogMsg>(OnCatalog)
                .SetMessageHandler<ShowcaseUpdateMsg>(OnShowcaseResponse)
                .SetMessageHandler<SealCompletedMsg>(OnSealCompleted)
                .SetMessageHandler<RewardClaimedMsg>(OnRewardClaimed);
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            // Loads every achievement config under config/achievements from all mods.
            if (!api.IsServer()) return;
            foreach (var loaded in ModAssetLoader.LoadAll<AchievementConfig>(api, "config/achievements"))
            {
                var config = loaded.Value;
                if (config?.achievements != null)
                    foreach (var def in config.achievements)
                        if (!string.IsNullOrEmpty(def.id))
                        {
                            // The config file's broadcastUnlock value overwrites each definition's
                            // own value. A per-achievement setting is therefore always replaced by
                            // the file-level one.
                            def.broadcastUnlock = config.broadcastUnlock;
                            if (string.IsNullOrWhiteSpace(def.unlockSound) && !string.IsNullOrWhiteSpace(config.unlockSound))
                                def.unlockSound = config.unlockSound;
                            // Later configs with the same id, compared case-insensitively, replace
                            // earlier ones.
                            registry[def.id] = def;
                        }
                if (config?.collections != null)
                    foreach (var c in config.collections)
                        if (!string.IsNullOrEmpty(c.id)) collections[c.id] = c;
            }

            QuestLog.Important("quests/quest-events", "[vsquest] {0} achievements, {1} collections loaded", registry.Count, collections.Count);
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            rewardHandler = new RewardHandler(sapi);
            serverCh  = sapi.Network
                .RegisterChannel(StorageKey)
                .RegisterMessageType<SyncMsg>()
                .RegisterMessageType<UnlockMsg>()
                .RegisterMessageType<ProgressMsg>()
                .RegisterMessageType<CatalogMsg>()
                .RegisterMessageType<RequestMsg>()
                .RegisterMessageType<ShowcaseUpdateMsg>()
                .RegisterMessageType<SealCompletedMsg>()
                .RegisterMessageType<ClaimRewardMsg>()
                .RegisterMessageType<RewardClaimedMsg>()
                .SetMessageHandler<RequestMsg>((p, _) => SendFullSync(p))
                .SetMessageHandler<ShowcaseUpdateMsg>(OnShowcaseUpdate)
                .SetMessageHandler<ClaimRewardMsg>(OnClaimReward);

            // The stored state is loaded before the event handlers register, so the first events
            // see the persisted counters.
            LoadGlobalStats();
            LoadLeaderboard();
            LoadCommunityProgress();
            LoadShowcaseStore();

            RegisterPlayerTransfer();

            eventHandler = new AchievementEventHandler(this, sapi);
            eventHandler.Register();
            leaderboardCheckService = new LeaderboardCheckService(this, sapi);
            leaderboardCheckService.Register();
            RegisterCommands();
        }

        public void SetDbSyncService(VsQuestSyncService syncService) => dbSyncService = syncService;
        public VsQuestSyncService DbSyncService => dbSyncService;
        public LeaderboardCheckService LeaderboardCheckService => leaderboardCheckService;

        public override void Dispose()
        {
            eventHandler?.Dispose();
            leaderboardCheckService?.Dispose();
            base.Dispose();
        }

        // --- Trigger matching ---

        internal bool MatchesTrigger(AchievementDef def, TrackerEvent ev)
        {
            if (string.IsNullOrEmpty(def.triggerEvent)) return false;
            if (!string.Equals(def.triggerEvent, ev.Type, StringComparison.OrdinalIgnoreCase)) return false;

            // triggerCode supports comma-separated codes with wildcard and domain-aware suffix match.
            // e.g. "kill:bose:deer-adult-male,kill:bose:deer-small-fawn" matches either variant.
            // e.g. "*" matches any event code for the trigger type.
            // e.g. "game:awakened-owlbear" matches "kill:game:awakened-owlbear" (suffix after domain).
            if (!string.IsNullOrEmpty(def.triggerCode))
            {
                var pattern = def.triggerCode;
                // Extract the "code" part from the event based on its type
                string code = ev.Type switch
                {
                    "kill" or "tame" => ev.Code,
                    "trialkill" => ev.Code,
                    // Boss kills: "bosskill" = one exact species; "bosskillgroup" = any member of a
                    // merged kill group; "bossaura" likewise carries the boss code.
                    "bosskill" or "bosskillgroup" or "bossaura" => ev.Code,
                    "quest" => ev.QuestId,
                    "collect" or "craft" or "harvest" or "trade" => ev.Code,
                    "explore" => ev.Code,
                    "blockbreak" or "blockplace" => ev.Code,
                    "reroll" or "repair" => ev.Code,
                    "pvpkill" or "pvpdeath" => ev.Code,
                    "eat" or "drink" => ev.Code,
                    "sleep" or "mount" or "interact" => ev.Code,
                    _ => ev.Code
                };
                // Wildcard "*" matches any event code
                if (pattern != "*")
                {
                    // A code filter with no code on the event never matches, except for the exact
                    // pattern "*", which is handled above.
                    if (code == null) return false;
                    bool matched = false;
                    // Matching tries three rules in order. First an exact match, then a ":pattern"
                    // suffix, then the part after the first ':' equal to the pattern or starting
                    // with "pattern-". For example, "wolf" matches "game:wolf-male".
                    var patterns = pattern.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    foreach (var p in patterns)
                    {
                        if (string.IsNullOrEmpty(p)) continue;
                        // Exact match
                        if (p == "*" || code.Equals(p, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }
                        // Suffix match: "game:awakened-owlbear" matches code "kill:game:awakened-owlbear"
                        if (code.EndsWith(":" + p, StringComparison.OrdinalIgnoreCase))
                        {
                            matched = true;
                            break;
                        }
                        // Variant/family match: the part after the first ':' equals the pattern
                        // or starts with "pattern-".
                        int colon = code.IndexOf(':');
                        if (colon >= 0 && colon < code.Length - 1)
                        {
                            var afterDomain = code.Substring(colon + 1);
                            if (afterDomain.Equals(p, StringComparison.OrdinalIgnoreCase)
                                || afterDomain.StartsWith(p + "-", StringComparison.OrdinalIgnoreCase))
                            { matched = true; break; }
                        }
                    }
                    if (!matched) return false;
                }
            }

            // Extra-field check (e.g. quest type)
            if (!string.IsNullOrEmpty(def.triggerExtra))
            {
                // triggerExtra can contain wildcards: "blue-*" matches "blue-powder", "blue-salt", etc.
                if (def.triggerExtra.EndsWith("*"))
                {
                    var prefix = def.triggerExtra.Substring(0, def.triggerExtra.Length - 1);
                    if (ev.Extra == null || !ev.Extra.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                else if (!string.Equals(def.triggerExtra, ev.Extra, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            if (def.requireSolo && ev.GroupSize > 1) return false;
            if (def.requireMinGroupSize > 0 && ev.GroupSize < def.requireMinGroupSize) return false;
            if (def.requireMaxFightMinutes > 0 && ev.FightDurationMinutes > def.requireMaxFightMinutes) return false;
            if (def.requireNoTags != null && def.requireNoTags.Count > 0)
            {
                foreach (var tag in def.requireNoTags)
                {
                    // A null Tags collection passes requireNoTags but fails requireTags.
                    if (ev.Tags != null && ev.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        return false;
                }
            }
            if (def.requireTags != null && def.requireTags.Count > 0)
            {
                if (ev.Tags == null) return false;
                foreach (var tag in def.requireTags)
                {
                    if (!ev.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        return false;
                }
            }

            return true;
        }

        internal bool IsAvailable(AchievementDef def)
        {
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Zero for availableFrom or availableUntil means no bound.
            if (def.availableFrom > 0 && now < def.availableFrom) return false;
            if (def.availableUntil > 0 && now > def.availableUntil) return false;
            // When seasonalMonths is set, it is the final test. The months are compared as UTC
            // calendar months from 1 to 12.
            if (def.seasonalMonths != null && def.seasonalMonths.Count > 0)
                return def.seasonalMonths.Contains(System.DateTime.UtcNow.Month);
            return true;
        }

        private bool IsPrerequisiteMet(IServerPlayer player, AchievementDef def)
        {
            if (string.IsNullOrEmpty(def.prerequisite)) return true;
            return IsUnlocked(player, def.prerequisite);
        }

        // --- State helpers ---

        public bool IsUnlocked(IServerPlayer player, string id) =>
            player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey)?.GetTreeAttribute(id)?.GetBool("unlocked") == true;

        public int GetProgress(IServerPlayer player, string id) =>
            player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey)?.GetTreeAttribute(id)?.GetInt("progress") ?? 0;

        public long GetUnlockedAt(IServerPlayer player, string id) =>
            player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey)?.GetTreeAttribute(id)?.GetLongSafe("unlockedAt") ?? 0;

        private void SetProgress(IServerPlayer player, string id, int value)
        {
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetOrAddTreeAttribute(StorageKey);
            var defTree = achTree.GetOrAddTreeAttribute(id);
            defTree.SetInt("progress", value);
            wa.MarkPathDirty(StorageKey);
        }

        private void ResetState(IServerPlayer player, string id)
        {
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetOrAddTreeAttribute(StorageKey);
            var defTree = achTree.GetOrAddTreeAttribute(id);
            defTree.SetBool("unlocked", false);
            defTree.SetInt("progress", 0);
            defTree.RemoveAttribute("conditions"); // multi-condition progress
            wa.MarkPathDirty(StorageKey);
            // Also clear tier
            var tierTree = wa.GetTreeAttribute(TierKey);
            if (tierTree == null) return;
            tierTree.RemoveAttribute(id);
            // tierTree has already been null-checked above, so this condition is always true at
            // this point.
            if (tierTree != null)
                wa.MarkPathDirty(TierKey);
        }

        // --- Tier tracking ---

        public int GetTier(IServerPlayer player, string id)
        {
            var tree = player.Entity.WatchedAttributes.GetTreeAttribute(TierKey);
            return tree?.GetInt(id, 0) ?? 0;
        }

        public int GetReachedTier(IServerPlayer player, string id) =>
            IsUnlocked(player, id) ? GetTier(player, id) : -1;

        private void SetTier(IServerPlayer player, string id, int tier)
        {
            var wa = player.Entity.WatchedAttributes;
            var tierTree = wa.GetOrAddTreeAttribute(TierKey);
            tierTree.SetInt(id, tier);
            wa.MarkPathDirty(TierKey);
        }

        // --- Multi-condition progress ---

        private Dictionary<string, int> GetConditionProgress(IServerPlayer player, string id)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var ach = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            var def = ach?.GetTreeAttribute(id);
            var conds = def?.GetTreeAttribute("conditions");
            if (conds == null) return result;
            foreach (var key in conds.Select(kv => kv.Key))
                result[key] = conds.GetInt(key, 0);
            return result;
        }

        private void SetConditionProgress(IServerPlayer player, string id, Dictionary<string, int> progress)
        {
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetOrAddTreeAttribute(StorageKey);
            var defTree = achTree.GetOrAddTreeAttribute(id);
            var conds = defTree.GetOrAddTreeAttribute("conditions");
            foreach (var kv in progress)
                conds.SetInt(kv.Key, kv.Value);
            wa.MarkPathDirty(StorageKey);
        }

        // --- Cooldown ---

        private bool IsCooldownExpired(IServerPlayer player, string id, int seconds)
        {
            var ach = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            var def = ach?.GetTreeAttribute(id);
            var last = def?.GetLongSafe("unlockedAt") ?? 0;
            // When there has never been an unlock, last is 0 and the elapsed time is the whole
            // Unix time, which passes any cooldown.
            return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last >= seconds;
        }

        // --- Reward-gating helpers ---

        public static bool AchievementHasRewards(AchievementDef def) =>
            (def.rewards != null && def.rewards.Count > 0) || !string.IsNullOrWhiteSpace(def.titleReward);

        private bool IsRewardsClaimed(IServerPlayer player, string id) =>
            player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey)?.GetTreeAttribute(id)?.GetBool("rewardsClaimed") == true;

        private void SetRewardsClaimed(IServerPlayer player, string id)
        {
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetOrAddTreeAttribute(StorageKey);
            var defTree = achTree.GetOrAddTreeAttribute(id);
            defTree.SetBool("rewardsClaimed", true);
            wa.MarkPathDirty(StorageKey);
        }

        public void SendFullSync(IServerPlayer player)
        {
            if (serverCh == null || player == null) return;
            var states = new Dictionary<string, PlayerAchievementState>();
            var wa = player.Entity.WatchedAttributes;
            var achTree = wa.GetTreeAttribute(StorageKey);
            if (achTree != null)
            {
                foreach (var key in achTree.Select(kv => kv.Key))
                {
                    var defTree = achTree.GetTreeAttribute(key);
                    if (defTree == null) continue;
                    var state = new PlayerAchievementState
                    {
                        unlocked = defTree.GetBool("unlocked"),
                        unlockedAt = defTree.GetLongSafe("unlockedAt"),
                        progress = defTree.GetInt("progress"),
                        tier = GetTier(player, key),
                        rewardsClaimed = defTree.GetBool("rewardsClaimed"),
                    };
                    var conds = defTree.GetTreeAttribute("conditions");
                    if (conds != null)
                    {
                        state.conditionProgress = new Dictionary<string, int>();
                        foreach (var ck in conds.Select(kv => kv.Key))
                            state.conditionProgress[ck] = conds.GetInt(ck, 0);
                    }
                    states[key] = state;
                }
            }
            // Community achievements unlocked while a player was offline are granted silently
            // here. The reported unlockedAt is "now" unless a state entry existed.
            foreach (var achId in communityUnlocked)
            {
                if (!registry.TryGetValue(achId, out var ccd)) continue;
                if (IsUnlocked(player, achId)) continue;
                Unlock(player, ccd, silent: true);
                var autoUnlocked = new PlayerAchievementState
                {
                    unlocked = true,
                    unlockedAt = states.TryGetValue(achId, out var autoState) ? autoState.unlockedAt : System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    progress = 0,
                    tier = 0
                };
                states[achId] = autoUnlocked;
            }

            var collsDone = new Dictionary<string, bool>();
            foreach (var cid in collections.Keys)
                if (IsCollectionDone(player, cid)) collsDone[cid] = true;

            // Rank is the 1-based position when sorted by points descending. A player with no
            // leaderboard entry gets -1 + 1 = 0.
            int rank = leaderboard.OrderByDescending(kv => kv.Value).ToList().FindIndex(kv => kv.Key == player.PlayerUID) + 1;

            // The full sync also refreshes the world-saved showcase copy from the live attributes.
            SyncShowcaseStore(player);

            serverCh.SendPacket(new SyncMsg
            {
                states = states,
                points = GetPoints(player),
                rank = rank,
                collsDone = collsDone,
                showcase = GetShowcase(player),
                communityProgress = new Dictionary<string, int>(communityProgress)
            }, player);
            serverCh.SendPacket(new CatalogMsg
            {
                defs = registry.Values.Select(d => new AchievementDefDto
                {
                    id = d.id,
                    title = d.title,
                    description = d.description,
                    icon = d.icon,
                    category = d.category,
                    sortOrder = d.sortOrder,
                    secret = d.secret,
                    rarity = (int)d.rarity,
                    threshold = d.threshold,
                    points = d.customPoints ?? PointsByRarity[(int)d.rarity],
                    hideProgress = d.hideProgress,
                    showRequiresProgress = d.showRequiresProgress,
                    requires = d.requires,
                    collectionId = d.collectionId,
                    timeLimited = d.availableUntil > 0 || (d.seasonalMonths?.Count > 0),
                    streakRequired = d.streakRequired,
                    repeatable = d.repeatable,
                    triggerEvent = d.triggerEvent,
                    triggerCode = d.triggerCode,
                    triggerExtra = d.triggerExtra,
                    conditions = d.conditions?.Select(c => new ConditionDto
                    {
                        triggerEvent = c.triggerEvent,
                        triggerCode = c.triggerCode,
                        threshold = c.threshold
                    }).ToList(),
                    hasTiers = d.tiers != null && d.tiers.Count > 0,
                    maxTier = d.tiers?.Count ?? 0,
                    tierDefs = d.tiers?.Select(t => new TierDto
                    {
                        threshold = t.threshold,
                        rarity = (int)t.rarity,
                        label = t.label
                    }).ToList(),
                    isCommunity = d.isCommunity,
                    prerequisite = d.prerequisite,
                    hasRewards = AchievementHasRewards(d),
                    unlockSound = d.unlockSound
                }).ToList(),
                collections = collections.Values.Select(c => new CollectionDto
                {
                    id = c.id,
                    title = c.title,
                    description = c.description,
                    icon = c.icon,
                    achievements = c.achievements,
                    bonusPoints = c.bonusPoints,
                    sealIcon = c.sealIcon,
                    isSeal = c.isSeal,
                    titleReward = c.titleReward,
                    sortOrder = c.sortOrder,
                    requiredTiers = c.requiredTiers,
                    milestones = c.milestones
                }).ToList(),
                leaderboard = GetTopPlayers(20),
                globalCounts = globalStats.ToDictionary(kv => kv.Key, kv => kv.Value.Count),
                communityProgress = new Dictionary<string, int>(communityProgress)
            }, player);
        }

        // --- Showcase ---

        public List<string> GetShowcase(IServerPlayer player)
        {
            var tree = player.Entity.WatchedAttributes.GetTreeAttribute(ShowcaseKey);
            if (tree == null) return new List<string>();
            var result = new List<string>();
            foreach (var key in tree.Select(kv => kv.Key))
            {
                if (tree.GetBool(key)) result.Add(key);
            }
            return result;
        }

        /// <summary>
        /// World-saved copy of this player's public showcase selection, tracked by UID.
        /// The WatchedAttributes copy above is the client's writable cache and isn't reliably
        /// synced back, so this store is what the public profile page reads (the website's DB
        /// sync may also be off).
        /// </summary>
        public List<string> GetShowcase(string playerUid)
        {
            if (!string.IsNullOrEmpty(playerUid) && showcaseStore.TryGetValue(playerUid, out var ids) && ids != null)
                return new List<string>(ids);
            return new List<string>();
        }

        private void SyncShowcaseStore(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            // Keep the store current with the player's live showcase.
            var live = GetShowcase(player);
            // The write is skipped when the order and content are unchanged, to avoid rewriting
            // the save on every sync.
            if (showcaseStore.TryGetValue(player.PlayerUID, out var cached) && cached != null && cached.SequenceEqual(live)) return;
            showcaseStore[player.PlayerUID] = live;
            SaveShowcaseStore();
        }

        private void LoadShowcaseStore()
        {
            try { showcaseStore = sapi.WorldManager.SaveGame.GetData<Dictionary<string, List<string>>>(ShowcaseStoreKey, null) ?? new(StringComparer.OrdinalIgnoreCase); }
            catch { showcaseStore = new(StringComparer.OrdinalIgnoreCase); }
        }

        private void SaveShowcaseStore()
        {
            try { sapi.WorldManager.SaveGame.StoreData(ShowcaseStoreKey, showcaseStore); }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem] showcase store save failed: {0}", ex); }
        }

        private void SetShowcase(IServerPlayer player, List<string> ids)
        {
            var wa = player.Entity.WatchedAttributes;
            var tree = wa.GetOrAddTreeAttribute(ShowcaseKey);
            // Previous entries are set to false rather than removed. GetShowcase only returns keys
            // that are true.
            foreach (var key in tree.Select(kv => kv.Key).ToList()) tree.SetBool(key, false);
            if (ids != null) foreach (var id in ids) if (!string.IsNullOrWhiteSpace(id)) tree.SetBool(id, true);
            wa.MarkPathDirty(ShowcaseKey);
            showcaseStore[player.PlayerUID] = ids != null ? new List<string>(ids) : new List<string>();
            SaveShowcaseStore();
        }

        private void OnShowcaseUpdate(IServerPlayer player, ShowcaseUpdateMsg msg)
        {
            if (player == null || msg?.showcase == null) return;
            var accepted = new List<string>();
            foreach (var id in msg.showcase)
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                // At most 3 entries are accepted, in the order the client sent them. Blank ids and
                // ids the player has not unlocked are dropped and do not count toward the limit.
                if (accepted.Count >= 3) break;
                if (IsUnlocked(player, id)) accepted.Add(id);
            }
            SetShowcase(player, accepted);
            // Queue the showcase for the database sync
            dbSyncService?.QueueShowcaseSync(player.PlayerUID, player.PlayerName, accepted);
            serverCh?.SendPacket(new ShowcaseUpdateMsg { showcase = accepted }, player);
        }

        private void OnClaimReward(IServerPlayer player, ClaimRewardMsg msg)
        {
            if (player == null || string.IsNullOrEmpty(msg?.id)) return;
            if (!IsUnlocked(player, msg.id)) return;
            if (IsRewardsClaimed(player, msg.id)) return;
            if (!registry.TryGetValue(msg.id, out var def)) return;
            if (!AchievementHasRewards(def)) return;
            // The claim is marked before granting, so a second claim message cannot grant twice
            // even if the grant throws.
            SetRewardsClaimed(player, msg.id);
            // Grant is wrapped so a throw in a reward step can't kill the channel handler;
            // the rewards are already marked claimed above.
            try
            {
                if (def.rewards != null && def.rewards.Count > 0)
                    rewardHandler.Grant(player, def.rewards);
            }
            catch (Exception ex)
            {
                QuestLog.Error("players/player-rewards", "[AchievementSystem] Reward grant failed for '{0}' (achievement '{1}'): {2}",
                    player.PlayerName, msg.id, ex);
            }
            if (!string.IsNullOrWhiteSpace(def.titleReward))
            {
                var titleSys = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true);
                titleSys?.UnlockTitle(player, def.titleReward);
            }
            NotifyRewardsClaimed(player, def);
            serverCh?.SendPacket(new RewardClaimedMsg { id = msg.id }, player);
            QuestLog.Important("quests/quest-events", "[vsquest] {0} claimed rewards for [{1}] {2}",
                player.PlayerName, def.rarity, def.id);
        }

        /// <summary>
        /// Tells the player, in chat, what their achievement claim granted, so a
        /// successful claim is never silent (items, currency, XP, commands, and title).
        /// Must never throw; claiming is fire-and-forget on the channel handler.
        /// </summary>
        private void NotifyRewardsClaimed(IServerPlayer player, AchievementDef def)
        {
            try
            {
                var langCode = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
                var granted = new List<string>();
                if (def.rewards != null)
                    foreach (var r in def.rewards)
                    {
                        var text = DescribeClaimedReward(player, r, langCode);
                        if (!string.IsNullOrWhiteSpace(text)) granted.Add(text);
                    }
                if (!string.IsNullOrWhiteSpace(def.titleReward))
                    granted.Add(LocalizationUtils.GetL(langCode, "brinevan:achievement:reward_title",
                        ResolveTitleName(def.titleReward, langCode)));
                if (granted.Count == 0) return;
                var msg = LocalizationUtils.GetL(langCode, "brinevan:achievement:rewards_received",
                    string.Join(", ", granted));
                sapi?.SendMessage(player, GlobalConstants.InfoLogChatGroup, msg, EnumChatType.Notification);
            }
            catch (Exception ex) { QuestLog.Swallow(ex, "players/player-rewards", "[AchievementSystem] reward notification failed"); }
        }

        /// <summary>Player-facing name for one reward entry.</summary>
        private string DescribeClaimedReward(IServerPlayer player, Reward r, string langCode)
        {
            if (r == null) return null;
            switch (r.type)
            {
                case EnumRewardType.Item:
                    var item = ResolveRewardItemName(langCode, r.value);
                    if (string.IsNullOrWhiteSpace(item)) item = ResolvePlayerText(r.label, langCode) ?? r.value;
                    if (string.IsNullOrWhiteSpace(item)) return null;
                    return r.quantity > 1 ? $"{r.quantity}x {item}" : item;
                case EnumRewardType.Command:
                    return ResolvePlayerText(r.label, langCode) ?? LocalizationUtils.GetL(langCode, "brinevan:achievement:reward_command");
                case EnumRewardType.Title:
                    return LocalizationUtils.GetL(langCode, "brinevan:achievement:reward_title", ResolveTitleName(r.value, langCode));
                case EnumRewardType.Experience:
                    return LocalizationUtils.GetL(langCode, "brinevan:achievement:reward_xp", r.value);
                case EnumRewardType.RuneCurrency:
                    var cur = ResolveRewardCurrencyName(player, r.value, langCode);
                    return r.quantity > 1 ? $"{r.quantity}x {cur}" : cur;
                default:
                    return ResolvePlayerText(r.label, langCode);
            }
        }

        /// <summary>Renders a reward <c>label</c> for the player instead of dumping a raw lang
        /// key: a label that is itself a translation key (e.g.
        /// <c>advancements:reward.some_license</c>) resolves through the server locale;
        /// anything else is treated as literal text. Unresolvable keys fall back to the key
        /// itself.</summary>
        private string ResolvePlayerText(string text, string langCode)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (LocalizationUtils.LooksLikeLangKey(text))
            {
                var resolved = LocalizationUtils.GetL(langCode, text);
                if (!string.IsNullOrWhiteSpace(resolved) && !resolved.Equals(text, StringComparison.OrdinalIgnoreCase))
                    return resolved;
            }
            return text;
        }

        /// <summary>Title name for the player: the title's lang key when it resolves, otherwise
        /// the title id rendered as player text.</summary>
        private string ResolveTitleName(string titleId, string langCode)
        {
            if (string.IsNullOrWhiteSpace(titleId)) return null;
            var def = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true)?.GetTitle(titleId);
            if (def != null && !string.IsNullOrWhiteSpace(def.TitleKey))
            {
                var resolved = LocalizationUtils.GetL(langCode, def.TitleKey);
                if (!string.IsNullOrWhiteSpace(resolved) && !resolved.Equals(def.TitleKey, StringComparison.OrdinalIgnoreCase))
                    return resolved;
            }
            return ResolvePlayerText(titleId, langCode) ?? titleId;
        }

        /// <summary>Best-effort display name for a reward item code. Codes that aren't a single
        /// concrete item (wildcards / code lists) resolve to null so the caller falls back to
        /// the raw value.</summary>
        private string ResolveRewardItemName(string langCode, string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.IndexOf(',') >= 0 || code.Contains("*")) return null;
            try
            {
                // 1) Action item registry: its "name" field is a lang key.
                if (ItemSystem.StaticActionItemRegistry != null
                    && ItemSystem.StaticActionItemRegistry.TryGetValue(code, out var actionItem)
                    && actionItem != null)
                {
                    var named = LocalizationUtils.GetL(langCode, actionItem.name);
                    if (!string.IsNullOrWhiteSpace(named) && !named.Equals(actionItem.name, StringComparison.OrdinalIgnoreCase))
                        return named;
                }
                // 2) Conventional item/block lang keys (e.g. "vsquest:item-... " / "vsquest:block-...").
                var colon = code.IndexOf(':');
                if (colon > 0 && colon < code.Length - 1)
                {
                    var domain = code.Substring(0, colon);
                    var name = code.Substring(colon + 1);
                    // This tries the item name, then item with "-name", then block, then block
                    // with "-name". The first key that resolves to something other than itself
                    // wins.
                    var keys = new[] { $"{domain}:item-{name}", $"{domain}:item-{name}-name", $"{domain}:block-{name}", $"{domain}:block-{name}-name" };
                    foreach (var key in keys)
                    {
                        var translated = LocalizationUtils.GetL(langCode, key);
                        if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(key, StringComparison.OrdinalIgnoreCase)) return translated;
                    }
                }
                // 3) Fall back to whatever live item/block that code matches.
                return LocalizationUtils.ResolveItemName(sapi, code);
            }
            catch { return null; }
        }

        /// <summary>Display name of the rune-currency a RuneCurrency reward grants. The <c>target</c>
        /// is all / equipped / none / a rune id: <c>all</c> gives the generic "rune currency" line;
        /// an equipped rune gives that rune's own currency name (the <c>-name</c> key swapped to
        /// its <c>-currency</c> sibling); otherwise the generic line.</summary>
        private string ResolveRewardCurrencyName(IServerPlayer player, string target, string langCode)
        {
            var runeSys = sapi?.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSys != null)
            {
                var t = (target ?? "").Trim().ToLowerInvariant();
                string coreId = null;
                // An empty target is treated the same as "equipped".
                if (t == "equipped" || t.Length == 0) coreId = runeSys.GetPlayerState(player)?.EquippedCore;
                else if (t != "all") coreId = t;
                if (!string.IsNullOrWhiteSpace(coreId) && runeSys.Registry.TryGetValue(coreId, out var def) && !string.IsNullOrWhiteSpace(def?.NameLangKey))
                {
                    // A rune's currency name is its name key with "-name" swapped for "-currency".
                    // If that does not resolve, the rune's plain name is used instead.
                    var currencyKey = def.NameLangKey.Replace("-name", "-currency", StringComparison.OrdinalIgnoreCase);
                    var translated = LocalizationUtils.GetL(langCode, currencyKey);
                    if (string.IsNullOrWhiteSpace(translated) || translated.Equals(currencyKey, StringComparison.OrdinalIgnoreCase))
                        translated = LocalizationUtils.GetL(langCode, def.NameLangKey);
                    if (!string.IsNullOrWhiteSpace(translated) && !translated.Equals(def.NameLangKey, StringComparison.OrdinalIgnoreCase))
                        return translated;
                }
            }
            return LocalizationUtils.GetL(langCode, "brinevan:rune-shop-currency");
        }

        private void OnShowcaseResponse(ShowcaseUpdateMsg msg)
        {
            clientShowcase = msg?.showcase ?? new List<string>();
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.FullSync, null));
        }

        private void OnSync(SyncMsg msg)
        {
            clientUnlocked.Clear();
            clientProgress.Clear();
            clientTier.Clear();
            clientUnlockedAt.Clear();
            clientRewardsClaimed.Clear();
            clientConditionProgress.Clear();
            foreach (var kv in msg.states)
            {
                clientUnlocked[kv.Key] = kv.Value.unlocked;
                clientProgress[kv.Key]  = kv.Value.progress;
                // Tier is recorded only for unlocked entries. The UI treats a missing tier as not
                // yet reached.
                if (kv.Value.unlocked) clientTier[kv.Key] = kv.Value.tier;
                if (kv.Value.unlocked && kv.Value.unlockedAt > 0)
                    clientUnlockedAt[kv.Key] = kv.Value.unlockedAt;
                if (kv.Value.rewardsClaimed)
                    clientRewardsClaimed[kv.Key] = true;
                if (kv.Value.conditionProgress != null && kv.Value.conditionProgress.Count > 0)
                    clientConditionProgress[kv.Key] = new Dictionary<string, int>(kv.Value.conditionProgress, StringComparer.OrdinalIgnoreCase);
            }
            clientPoints        = msg.points;
            clientRank          = msg.rank;
            clientCollCompleted = msg.collsDone ?? new Dictionary<string, bool>();
            clientShowcase = msg.showcase ?? new List<string>();
            clientCommunityProgress = msg.communityProgress ?? new Dictionary<string, int>();
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.FullSync, null));
        }

        private void OnUnlock(UnlockMsg msg)
        {
            clientUnlocked[msg.id]   = true;
            // The client stamps its own clock time here. The server's unlockedAt arrives on the
            // next full sync.
            clientUnlockedAt[msg.id] = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            clientPoints += msg.points;
            if (msg.tier > 0) clientTier[msg.id] = msg.tier;
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.Unlocked, msg.id));
            if (capi == null) return;
            var title = LocalizationUtils.GetSafe(msg.title ?? msg.id);
            if (string.IsNullOrWhiteSpace(title) || title.Equals(msg.title, StringComparison.OrdinalIgnoreCase) || title.Equals(msg.id, StringComparison.OrdinalIgnoreCase))
            {
                // A bare server title key can't resolve against the client locale; use the catalog
                // trigger's item name before a raw registry id.
                if (clientCatalog.TryGetValue(msg.id, out var catalogDef) && !string.IsNullOrWhiteSpace(catalogDef.triggerCode))
                {
                    var itemName = LocalizationUtils.ResolveItemName(capi, catalogDef.triggerCode);
                    if (!string.IsNullOrWhiteSpace(itemName)) title = itemName;
                }
            }
            var rarityKey = $"brinevan:ach-rarity-{(EnumRarity)msg.rarity}".ToLowerInvariant();
            var rarity = LocalizationUtils.GetSafe(rarityKey);
            if (rarity.Equals(rarityKey, StringComparison.OrdinalIgnoreCase)) rarity = ((EnumRarity)msg.rarity).ToString();
            // Each tier gets its own notification key, so a later tier is not suppressed as
            // "already shown".
            var key = msg.tier > 0 ? $"{msg.id}:tier{msg.tier}" : msg.id;
            if (!VsQuest.Gui.Overlays.NotificationOverlay.WasShown("achievement", key))
            {
                var pts = Lang.Get("brinevan:ach-points-short");
                var sub = $"[{rarity}] +{msg.points} {pts}";
                VsQuest.Gui.Overlays.NotificationOverlay.Show(capi, "achievement", key, title, sub, "star", null, 6f);
            }
            PlayUnlockSound(msg.unlockSound);
        }

        private void OnSealCompleted(SealCompletedMsg msg)
        {
            clientPoints += msg.bonusPoints;
            clientCollCompleted[msg.collectionId] = true;
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.Unlocked, msg.collectionId));
        }

        private void OnRewardClaimed(RewardClaimedMsg msg)
        {
            if (msg?.id == null) return;
            clientRewardsClaimed[msg.id] = true;
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.FullSync, msg.id));
        }

        private void PlayUnlockSound(string unlockSound)
        {
            try
            {
                questSystem ??= QuestSystemCache.Get(capi);
                var soundConfig = questSystem?.CoreConfig?.Client?.AchievementSound;
                if (soundConfig == null || !soundConfig.Enabled) return;
                var sound = !string.IsNullOrWhiteSpace(unlockSound) ? unlockSound : "brinevan:sounds/achievement";
                if (string.IsNullOrWhiteSpace(sound)) return;
                var now = capi.InWorldEllapsedMilliseconds;
                // The same sound is throttled to one play per 300 ms, so a burst of unlocks does
                // not stack playback.
                if (lastUnlockSoundAt.TryGetValue(sound, out long last) && now - last < UnlockSoundCooldownMs) return;
                lastUnlockSoundAt[sound] = now;
                var asset = new AssetLocation(sound);
                var vol = soundConfig.Volume;
                capi.World.PlaySoundAt(asset, capi.World.Player.Entity, null, 1f, 32f, vol);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[AchievementSystem] Failed to play unlock sound: {0}", ex);
            }
        }

        private void OnProgress(ProgressMsg msg)
        {
            if (!string.IsNullOrEmpty(msg.conditionKey))
            {
                if (!clientConditionProgress.TryGetValue(msg.id, out var cp))
                {
                    cp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    clientConditionProgress[msg.id] = cp;
                }
                cp[msg.conditionKey] = msg.progress;
            }
            else
            {
                clientProgress[msg.id] = msg.progress;
            }
            StateUpdated?.Invoke(new AchievementStateChange(AchievementStateChangeKind.Progress, msg.id));
        }

        private void OnCatalog(CatalogMsg msg)
        {
            clientCatalog.Clear();
            foreach (var d in msg.defs) clientCatalog[d.id] = d;
            clientCollections = msg.collections ?? new List<CollectionDto>();
            clientLeaderboard = msg.leaderboard ?? new List<LeaderboardEntry>();
            clientCommunityProgress = msg.communityProgress ?? new Dictionary<string, int>();
            CatalogUpdated?.Invoke();
        }

        // --- Streak tracking ---

        public int RecordStreak(IServerPlayer player, string streakType)
        {
            var wa = player.Entity.WatchedAttributes;
            var streakTree = wa.GetOrAddTreeAttribute(StreakKey);
            var entry = streakTree.GetOrAddTreeAttribute(streakType);
            var last = entry.GetLongSafe("last");
            var current = entry.GetInt("current");
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var today = System.DateTimeOffset.UtcNow.Date;
            DateTime? prevDate = last != 0 ? System.DateTimeOffset.FromUnixTimeSeconds(last).UtcDateTime.Date : null;

            // A day counts from UTC midnight. The streak increments only when the previous record
            // was yesterday, stays the same on the same day, and resets to 1 after any gap.
            if (prevDate == null) current = 1;
            else if (prevDate == today) { /* same day, no change */ }
            else if (prevDate == today.AddDays(-1)) current++;
            else current = 1;

            entry.SetLong("last", now);
            entry.SetInt("current", current);
            var best = entry.GetInt("best");
            if (current > best) entry.SetInt("best", current);
            wa.MarkPathDirty(StreakKey);
            return current;
        }

        public int GetStreak(IServerPlayer player, string streakType)
        {
            var ach = player.Entity.WatchedAttributes.GetTreeAttribute(StreakKey);
            var def = ach?.GetTreeAttribute(streakType);
            if (def == null) return 0;
            var last = def.GetLongSafe("last");
            if (last == 0) return 0;
            var prev = System.DateTimeOffset.FromUnixTimeSeconds(last).UtcDateTime.Date;
            var today = System.DateTimeOffset.UtcNow.Date;
            // A streak whose last record is older than yesterday reads as 0 without being
            // rewritten. The stored "current" value still resets on the next RecordStreak.
            if (prev < today.AddDays(-1)) return 0;
            return def.GetInt("current");
        }

        // --- Points ---

        private void AddPoints(IServerPlayer player, int pts)
        {
            var wa = player.Entity.WatchedAttributes;
            var current = wa.GetInt("vsquest:points", 0);
            wa.SetInt("vsquest:points", current + pts);
            // This marks every watched attribute dirty, not only the points path.
            wa.MarkAllDirty();
            // The leaderboard mirrors the attribute total. It is saved after every point change.
            leaderboard[player.PlayerUID] = current + pts;
            if (!string.IsNullOrEmpty(player.PlayerName))
                leaderboardNames[player.PlayerUID] = player.PlayerName;
            SaveLeaderboard();
        }

        public int GetPoints(IServerPlayer player) =>
            player.Entity.WatchedAttributes.GetInt("vsquest:points");

        public int GetPoints(string playerUid)
        {
            if (!string.IsNullOrEmpty(playerUid) && leaderboard.TryGetValue(playerUid, out var pts))
                return pts;
            return 0;
        }

        public int RecalculatePoints(IServerPlayer player)
        {
            if (player?.Entity == null) return 0;

            int total = 0;
            foreach (var def in registry.Values)
            {
                if (!IsUnlocked(player, def.id)) continue;
                if (def.tiers != null && def.tiers.Count > 0)
                {
                    var tier = GetTier(player, def.id);
                    // A tiered unlock counts the points of tiers 0 through the stored tier,
                    // matching what HandleTiered paid out over time.
                    for (int i = 0; i <= tier && i < def.tiers.Count; i++)
                        total += def.customPoints ?? PointsByRarity[(int)def.tiers[i].rarity];
                }
                else
                {
                    total += def.customPoints ?? PointsByRarity[(int)def.rarity];
                }
            }

            foreach (var coll in collections.Values)
            {
                if (!IsCollectionDone(player, coll.id)) continue;
                total += coll.bonusPoints;
            }

            var wa = player.Entity.WatchedAttributes;
            var old = wa.GetInt("vsquest:points", 0);
            // The stored total is left untouched when it already matches, so there is no
            // leaderboard write and no log entry.
            if (old == total) return total;

            wa.SetInt("vsquest:points", total);
            wa.MarkPathDirty("vsquest:points");
            leaderboard[player.PlayerUID] = total;
            if (!string.IsNullOrEmpty(player.PlayerName))
                leaderboardNames[player.PlayerUID] = player.PlayerName;
            SaveLeaderboard();
            QuestLog.Important("quests/quest-events", "[vsquest] {0} achievement points recalculated: {1} -> {2}",
                player.PlayerName, old, total);
            return total;
        }

        public void SyncDbState(IServerPlayer player)
        {
            if (dbSyncService == null || !dbSyncService.IsEnabled || player?.Entity == null) return;
            foreach (var kv in AchievementRegistry)
            {
                bool isUnlocked = IsUnlocked(player, kv.Key);
                int progress = GetProgress(player, kv.Key);
                if (!isUnlocked && progress <= 0) continue;
                dbSyncService.QueueAchievementSync(player.PlayerUID, player.PlayerName, kv.Key, progress, isUnlocked);
            }
            dbSyncService.QueueShowcaseSync(player.PlayerUID, player.PlayerName, GetShowcase(player));
        }

        // --- Leaderboard ---

        public List<LeaderboardEntry> GetTopPlayers(int n = 20) =>
            leaderboard.OrderByDescending(kv => kv.Value).Take(n)
                .Select((kv, i) => new LeaderboardEntry
                {
                    name = QuestOnlinePlayers.GetByUid(kv.Key)?.PlayerName ?? (leaderboardNames.TryGetValue(kv.Key, out var storedName) ? storedName : kv.Key),
                    points = kv.Value,
                    rank = i + 1
                }).ToList();

        private void LoadLeaderboard()
        {
            try
            {
                leaderboard = sapi.WorldManager.SaveGame.GetData<Dictionary<string, int>>(LeaderboardKey, null)
                              ?? new Dictionary<string, int>();
            }
            catch (Exception ex)
            {
                // Don't wipe on a read failure, and don't let the next save overwrite the
                // stored table either (see SaveLeaderboard).
                QuestLog.Warning("quests/quest-events", "[AchievementSystem] Leaderboard data failed to load — starting empty, saving disabled to keep the stored table: {0}", ex);
                leaderboard = new Dictionary<string, int>();
                leaderboardLoadFailed = true;
            }
            try
            {
                leaderboardNames = sapi.WorldManager.SaveGame.GetData<Dictionary<string, string>>(LeaderboardNamesKey, null)
                                   ?? new Dictionary<string, string>();
            }
            catch
            {
                leaderboardNames = new Dictionary<string, string>();
            }
        }

        // Don't persist after a failed load — a transient read error would otherwise look like
        // a brand-new empty leaderboard and get saved over the real data.
        private void SaveLeaderboard()
        {
            if (leaderboardLoadFailed) return;
            try { sapi.WorldManager.SaveGame.StoreData(LeaderboardKey, leaderboard); } catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
            try { sapi.WorldManager.SaveGame.StoreData(LeaderboardNamesKey, leaderboardNames); } catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
        }

        // --- Collections ---

        private void CheckCollections(IServerPlayer player, string achievementId)
        {
            foreach (var coll in collections.Values)
            {
                if (!coll.achievements.Contains(achievementId)) continue;
                // Milestones are checked before the done test, so a completed collection can still
                // pay milestones it never claimed.
                CheckMilestones(player, coll);
                if (IsCollectionDone(player, coll.id)) continue;

                var (completed, total) = GetCollectionProgress(player, coll);
                // Completion means every listed id is unlocked, and any requiredTiers entry is at
                // or above its tier. An empty list counts as 0 == 0, which is complete.
                var allComplete = completed == total;
                if (allComplete)
                {
                    MarkCollectionDone(player, coll.id);
                    AddPoints(player, coll.bonusPoints);
                    if (coll.rewards != null) rewardHandler.Grant(player, coll.rewards);
                    if (!string.IsNullOrWhiteSpace(coll.titleReward))
                    {
                        var titleSys = sapi?.ModLoader.GetModSystem<VsQuest.Systems.Titles.TitleSystem>(true);
                        titleSys?.UnlockTitle(player, coll.titleReward);
                    }
                    QuestLog.Important("quests/quest-events", "[vsquest] {0} completed collection '{1}'",
                        player.PlayerName, coll.id);
                    // Sync completion to DB
                    dbSyncService?.QueueSealSync(player.PlayerUID, player.PlayerName, coll.id, true);
                    serverCh?.SendPacket(new SealCompletedMsg {
                        collectionId = coll.id,
                        bonusPoints = coll.bonusPoints
                    }, player);
                }
            }
        }

        private (int completed, int total) GetCollectionProgress(IServerPlayer player, AchievementCollection coll)
        {
            int completed = 0;
            foreach (var achId in coll.achievements)
            {
                if (!IsUnlocked(player, achId)) continue;
                // If requiredTiers specified, check the player has reached the required tier
                if (coll.requiredTiers != null && coll.requiredTiers.TryGetValue(achId, out var reqTier))
                {
                    if (GetTier(player, achId) < reqTier) continue;
                }
                completed++;
            }
            return (completed, coll.achievements.Count);
        }

        // ---------------------------------------------------------------
        // Seal milestones - optional partial-completion rewards paid once a
        // given percentage of the collection is done. Every milestone fires
        // ONCE per player per seal, checked on each unlock; a player already
        // past a threshold gets the reward on their next check. The final 100%
        // completion pays its own bonus, independent of milestones.
        // ---------------------------------------------------------------

        private bool IsMilestoneClaimed(IServerPlayer player, string collectionId, int percent)
        {
            var tree = player.Entity.WatchedAttributes.GetTreeAttribute(CollectionMilestoneKey)?.GetTreeAttribute(collectionId);
            return tree != null && tree.GetBool(percent.ToString());
        }

        private void MarkMilestoneClaimed(IServerPlayer player, string collectionId, int percent)
        {
            var wa = player.Entity.WatchedAttributes;
            var collTree = wa.GetOrAddTreeAttribute(CollectionMilestoneKey).GetOrAddTreeAttribute(collectionId);
            collTree.SetBool(percent.ToString(), true);
            wa.MarkPathDirty(CollectionMilestoneKey);
        }

        private void CheckMilestones(IServerPlayer player, AchievementCollection coll)
        {
            if (coll.milestones == null || coll.milestones.Count == 0) return;
            var (done, total) = GetCollectionProgress(player, coll);
            // Integer division floors the percentage. For example, 2 of 3 gives 66, so a 67%
            // milestone waits until the collection is full.
            var percent = total == 0 ? 0 : (done * 100) / total;

            foreach (var ms in coll.milestones.OrderBy(m => m.percent))
            {
                // Milestones are processed in ascending order, so the first threshold not yet
                // reached ends the loop.
                if (percent < ms.percent) break;
                if (IsMilestoneClaimed(player, coll.id, ms.percent)) continue;
                // A milestone is marked before its rewards are granted, so a throwing grant does
                // not pay it twice.
                MarkMilestoneClaimed(player, coll.id, ms.percent);
                if (ms.rewards != null) rewardHandler.Grant(player, ms.rewards);
                QuestLog.Important("quests/quest-events", "[vsquest] {0} reached milestone {1}% of '{2}'",
                    player.PlayerName, ms.percent, coll.id);
            }
        }

        public void CheckAllCollectionMilestones(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            foreach (var coll in collections.Values) CheckMilestones(player, coll);
        }

        private bool IsCollectionDone(IServerPlayer player, string id) =>
            player.Entity.WatchedAttributes.GetTreeAttribute(CollectionKey)?.GetBool(id) == true;

        private void MarkCollectionDone(IServerPlayer player, string id)
        {
            var wa = player.Entity.WatchedAttributes;
            var tree = wa.GetOrAddTreeAttribute(CollectionKey);
            tree.SetBool(id, true);
            wa.MarkPathDirty(CollectionKey);
        }

        internal void CheckAllRequiresAchievements(IServerPlayer player)
        {
            if (player?.Entity == null) return;
            bool changed;
            // This repeats until a full pass unlocks nothing, so chains of requires resolve in any
            // registry order.
            do
            {
                changed = false;
                foreach (var def in registry.Values.ToList())
                {
                    if (def.requires == null || def.requires.Count == 0) continue;
                    if (!IsAvailable(def) || IsUnlocked(player, def.id)) continue;
                    if (!def.requires.All(reqId => IsUnlocked(player, reqId))) continue;
                    Unlock(player, def);
                    changed |= IsUnlocked(player, def.id);
                }
            }
            while (changed);
        }

        private void CheckDependencies(IServerPlayer player, string unlockedAchievementId)
        {
            foreach (var def in registry.Values)
            {
                if (def.requires == null || def.requires.Count == 0) continue;
                if (!def.requires.Contains(unlockedAchievementId)) continue;
                if (IsUnlocked(player, def.id)) continue;

                if (def.requires.All(reqId => IsUnlocked(player, reqId)))
                {
                    Unlock(player, def);
                }
            }
        }

        // --- Global stats ---

        private void LoadGlobalStats()
        {
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<Dictionary<string, List<string>>>(GlobalStatsKey, null);
                if (data != null)
                    foreach (var kv in data)
                        globalStats[kv.Key] = new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
        }

        private void SaveGlobalStats()
        {
            try
            {
                var data = globalStats.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
                sapi.WorldManager.SaveGame.StoreData(GlobalStatsKey, data);
            }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
        }

        private void LoadCommunityProgress()
        {
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<Dictionary<string, int>>(CommunityKey, null);
                if (data != null)
                    foreach (var kv in data)
                        communityProgress[kv.Key] = kv.Value;

                var unlocked = sapi.WorldManager.SaveGame.GetData<HashSet<string>>("vsquest:ach:community:unlocked", null);
                if (unlocked != null)
                    foreach (var id in unlocked)
                        communityUnlocked.Add(id);
            }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
        }

        private void SaveCommunityProgress()
        {
            try
            {
                sapi.WorldManager.SaveGame.StoreData(CommunityKey, new Dictionary<string, int>(communityProgress));
                sapi.WorldManager.SaveGame.StoreData("vsquest:ach:community:unlocked", new HashSet<string>(communityUnlocked));
            }
            catch (Exception ex) { QuestLog.Warning("quests/quest-events", "[AchievementSystem.Stats] non-critical operation failed: {0}", ex); }
        }

        private void RegisterPlayerTransfer()
        {
            PlayerDataTransfer.Register("achievements", (ctx) =>
            {
                int notes = 0;
                foreach (var uids in globalStats.Values)
                    if (PlayerDataMerge.MoveMember(uids, ctx.FromUid, ctx.ToUid)) notes++;
                if (notes > 0) SaveGlobalStats();

                // The source UID's leaderboard entry is dropped rather than moved. The target's
                // points are rebuilt afterwards by RecalculatePoints.
                bool dirty = leaderboard.Remove(ctx.FromUid);
                dirty |= leaderboardNames.Remove(ctx.FromUid);
                if (dirty) SaveLeaderboard();

                if (PlayerDataMerge.MoveEntry(showcaseStore, ctx.FromUid, ctx.ToUid,
                    (target, src) => target?.Count > 0 ? target : src)) SaveShowcaseStore();

                ctx.Note("achievements", $"{notes} unlock records re-owned");
            });

            // Recalculate points from the merged state so the target character's display is
            // correct right away.
            PlayerDataTransfer.OnAfterEntityMerge((player) => { RecalculatePoints(player); });
        }
    }

    // The network messages below repeat those of SyncMsg.cs (the fuller set, with ConditionDto,
    // TierDto and LeaderboardEntry); that copy is built, this one is kept out.
#if ACHIEVEMENT_MESSAGES_INLINE
    // --- Network messages ---

    [ProtoBuf.ProtoContract]
    public class SyncMsg
    {
        [ProtoBuf.ProtoMember(1)] public Dictionary<string, PlayerAchievementState> states = new();
        [ProtoBuf.ProtoMember(2)] public int points;
        [ProtoBuf.ProtoMember(3)] public int rank;
        [ProtoBuf.ProtoMember(4)] public Dictionary<string, bool> collsDone = new();
        [ProtoBuf.ProtoMember(5)] public List<string> showcase = new();
        [ProtoBuf.ProtoMember(6)] public Dictionary<string, int> communityProgress = new();
    }

    [ProtoBuf.ProtoContract]
    public class UnlockMsg
    {
        [ProtoBuf.ProtoMember(1)] public string id;
        [ProtoBuf.ProtoMember(2)] public string title;
        [ProtoBuf.ProtoMember(3)] public int rarity;
        [ProtoBuf.ProtoMember(4)] public int points;
        /// <summary>
        /// A tier of -1 marks a plain unlock. The client only records tiers greater than 0.
        /// </summary>
        [ProtoBuf.ProtoMember(5)] public int tier = -1;
        [ProtoBuf.ProtoMember(6)] public string unlockSound;
    }

    [ProtoBuf.ProtoContract]
    public class ProgressMsg
    {
        [ProtoBuf.ProtoMember(1)] public string id;
        [ProtoBuf.ProtoMember(2)] public int progress;
        [ProtoBuf.ProtoMember(3)] public int threshold;
        [ProtoBuf.ProtoMember(4)] public string conditionKey;
    }

    [ProtoBuf.ProtoContract]
    public class CatalogMsg
    {
        [ProtoBuf.ProtoMember(1)] public List<AchievementDefDto> defs = new();
        [ProtoBuf.ProtoMember(2)] public List<CollectionDto> collections = new();
        [ProtoBuf.ProtoMember(3)] public List<LeaderboardEntry> leaderboard = new();
        [ProtoBuf.ProtoMember(4)] public Dictionary<string, int> globalCounts = new();
        [ProtoBuf.ProtoMember(5)] public Dictionary<string, int> communityProgress = new();
    }

    [ProtoBuf.ProtoContract]
    public class RequestMsg
    {
    }

    [ProtoBuf.ProtoContract]
    public class ShowcaseUpdateMsg
    {
        [ProtoBuf.ProtoMember(1)] public List<string> showcase = new();
    }

    [ProtoBuf.ProtoContract]
    public class ClaimRewardMsg
    {
        [ProtoBuf.ProtoMember(1)] public string id;
    }

    [ProtoBuf.ProtoContract]
    public class RewardClaimedMsg
    {
        [ProtoBuf.ProtoMember(1)] public string id;
    }

    [ProtoBuf.ProtoContract]
    public class SealCompletedMsg
    {
        [ProtoBuf.ProtoMember(1)] public string collectionId;
        [ProtoBuf.ProtoMember(2)] public int bonusPoints;
    }

    [ProtoBuf.ProtoContract]
    public class AchievementDefDto
    {
        [ProtoBuf.ProtoMember(1)]  public string id;
        [ProtoBuf.ProtoMember(2)]  public string title;
        [ProtoBuf.ProtoMember(3)]  public string description;
        [ProtoBuf.ProtoMember(4)]  public string icon;
        [ProtoBuf.ProtoMember(5)]  public string category;
        [ProtoBuf.ProtoMember(6)]  public int sortOrder;
        [ProtoBuf.ProtoMember(7)]  public bool secret;
        [ProtoBuf.ProtoMember(8)]  public int rarity;
        [ProtoBuf.ProtoMember(9)]  public int threshold;
        [ProtoBuf.ProtoMember(10)] public int points;
        [ProtoBuf.ProtoMember(11)] public bool hideProgress;
        [ProtoBuf.ProtoMember(12)] public bool showRequiresProgress;
        [ProtoBuf.ProtoMember(13)] public List<string> requires;
        [ProtoBuf.ProtoMember(14)] public string collectionId;
        [ProtoBuf.ProtoMember(15)] public bool timeLimited;
        [ProtoBuf.ProtoMember(16)] public int streakRequired;
        [ProtoBuf.ProtoMember(17)] public bool repeatable;
        [ProtoBuf.ProtoMember(18)] public string triggerEvent;
        [ProtoBuf.ProtoMember(19)] public string triggerCode;
        [ProtoBuf.ProtoMember(20)] public string triggerExtra;
        [ProtoBuf.ProtoMember(21)] public List<ConditionDto> conditions;
        [ProtoBuf.ProtoMember(22)] public bool hasTiers;
        [ProtoBuf.ProtoMember(23)] public int maxTier;
        [ProtoBuf.ProtoMember(24)] public List<TierDto> tierDefs;
        [ProtoBuf.ProtoMember(25)] public bool isCommunity;
        [ProtoBuf.ProtoMember(26)] public string prerequisite;
        [ProtoBuf.ProtoMember(27)] public bool hasRewards;
        [ProtoBuf.ProtoMember(28)] public string unlockSound;
    }

    [ProtoBuf.ProtoContract]
    public class CollectionDto
    {
        [ProtoBuf.ProtoMember(1)] public string id;
        [ProtoBuf.ProtoMember(2)] public string title;
        [ProtoBuf.ProtoMember(3)] public string description;
        [ProtoBuf.ProtoMember(4)] public string icon;
        [ProtoBuf.ProtoMember(5)] public List<string> achievements;
        [ProtoBuf.ProtoMember(6)] public int bonusPoints;
        [ProtoBuf.ProtoMember(7)] public string sealIcon;
        [ProtoBuf.ProtoMember(8)] public bool isSeal;
        [ProtoBuf.ProtoMember(9)] public string titleReward;
        [ProtoBuf.ProtoMember(10)] public int sortOrder;
        [ProtoBuf.ProtoMember(11)] public Dictionary<string, int> requiredTiers;
        [ProtoBuf.ProtoMember(12)] public List<CollectionMilestone> milestones;
    }
#endif
}
