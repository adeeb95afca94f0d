/*
 * Tracks each player's season pass XP, level and claimed tier rewards on the server and mirrors
 * them to the client over the "vsquest:sp" channel. On the server, season definitions are gathered
 * from every mod at asset load and one active season is chosen by UTC time. The Grant* helpers all
 * funnel into AddXp, which scales XP, walks the tier list for level-ups, stores the state in the
 * player's watched attributes and pushes a sync packet. Claim requests from the client are checked
 * against that stored state before GrantReward hands out items, titles or currency. On the client,
 * sync packets rebuild a state object and a copy of the active season and raise
 * ClientStateUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Achievements;

namespace VsQuest
{
    /// <summary>
    /// Season pass system core. Supports multiple seasons via content packs.
    /// Loads season definitions from all mods that provide config/seasonpass.json.
    /// Each entry in the JSON "Seasons" array is a separate season.
    /// Active season is determined by current server date.
    /// </summary>
    public class SeasonPassSystem : ModSystem
    {
        /// <summary>
        /// Replaced wholesale on each load; on the client it only ever holds the single season
        /// received from the server.
        /// </summary>
        private List<SeasonPassSeasonConfig> seasons = new List<SeasonPassSeasonConfig>();
        /// <summary>
        /// Root key of the per-player attribute subtree that holds all season pass progress.
        /// </summary>
        private const string StorageKey = "vsquest:seasonpass";
        private const string ActiveSeasonKey = "vsquest:seasonpass:active";

        private ICoreServerAPI sapi;
        private ICoreClientAPI capi;
        private IServerNetworkChannel serverCh;
        /// <summary>
        /// Set only on the client and only when the feature is enabled; it stays null otherwise, so
        /// code sending claims through it has to check for null.
        /// </summary>
        internal IClientNetworkChannel ClientCh { get; private set; }

        private SeasonPassCoreConfig config;
        /// <summary>
        /// On the server this is picked by date; on the client it is whatever the last full sync
        /// carried. Null means no season is running, and AddXp and claim handling then do nothing.
        /// </summary>
        private SeasonPassSeasonConfig activeSeason;

        /// <summary>
        /// Null on the client until the first sync packet arrives, and never set on the server.
        /// </summary>
        private SeasonPassClientState clientState;
        public event Action ClientStateUpdated;

        public override bool ShouldLoad(EnumAppSide side) => true;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            var system = QuestSystemCache.Get(api);
            // Falls back to a default config whose Enabled is false, so every later hook returns
            // early; config is assigned here because those hooks dereference it.
            config = system?.CoreConfig?.SeasonPass ?? new SeasonPassCoreConfig();
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            // When disabled, seasons stays empty and activeSeason stays null.
            if (!config.Enabled) return;

            // Season loading is server-only — client doesn't need season
            // definitions; it receives active season data via network updates.
            if (!api.IsServer()) return;

            // The active season is chosen only here, so a season whose window opens while the
            // server runs is not picked up until the next load.
            LoadSeasonDefinitions(api);
            PickActiveSeason();
        }

        public override void StartServerSide(ICoreServerAPI sapi)
        {
            // Stored before the Enabled check; GrantReward uses it for item and mod system
            // lookups.
            this.sapi = sapi;
            if (!config.Enabled) return;

            // The client registers the same channel name and the same two message types in the
            // same order; both sides must be changed together.
            serverCh = sapi.Network.RegisterChannel("vsquest:sp")
                .RegisterMessageType<SeasonPassSyncMessage>()
                .RegisterMessageType<SeasonPassClaimMessage>()
                .SetMessageHandler<SeasonPassClaimMessage>(OnClaimRequest);
            // A joining player's client gets the active season and its own progress.
            sapi.Event.PlayerJoin += player => SyncToClient(player, GetPlayerState(player));
        }

        public override void StartClientSide(ICoreClientAPI capi)
        {
            this.capi = capi;
            if (!config.Enabled) return;

            // The client only handles sync packets; claim messages are sent from it to the server.
            ClientCh = capi.Network.RegisterChannel("vsquest:sp")
                .RegisterMessageType<SeasonPassSyncMessage>()
                .RegisterMessageType<SeasonPassClaimMessage>()
                .SetMessageHandler<SeasonPassSyncMessage>(OnClientSync);
            // The season pass window had no opener: ".seasonpass" opens it.
            capi.ChatCommands.Create("seasonpass")
                .WithDescription("Open the season pass")
                .HandleWith(_ => { new VsQuest.Gui.SeasonPass.SeasonPassGui(capi).TryOpen(); return TextCommandResult.Success(); });
        }

        /// <summary>
        /// For each loaded mod, looks for config/seasonpass.json first as an asset in that mod's
        /// own domain and then as a plain file under the mod's source path, appending every season
        /// found. The list ends up in mod load order, which decides ties in PickActiveSeason.
        /// </summary>
        private void LoadSeasonDefinitions(ICoreAPI api)
        {
            var allSeasons = new List<SeasonPassSeasonConfig>();

            foreach (var mod in api.ModLoader.Mods)
            {
                if (mod?.Info == null) continue;

                try
                {
                    var assetLoc = new AssetLocation($"{mod.Info.ModID}:config/seasonpass.json");
                    var asset = api.Assets.TryGet(assetLoc);
                    if (asset != null)
                    {
                        var wrapper = asset.ToObject<SeasonPassDefinitionWrapper>();
                        if (wrapper?.Seasons != null)
                            allSeasons.AddRange(wrapper.Seasons);
                        // When the asset exists the file fallback is skipped, even if the asset
                        // held no Seasons array.
                        continue;
                    }

                    // Reads the file straight from the mod's source path only when no asset was
                    // found.
                    if (!string.IsNullOrWhiteSpace(mod.SourcePath))
                    {
                        var filePath = System.IO.Path.Combine(mod.SourcePath, "config/seasonpass.json");
                        if (System.IO.File.Exists(filePath))
                        {
                            var json = System.IO.File.ReadAllText(filePath);
                            var jobj = JsonObject.FromJson(json);
                            var wrapper = jobj.AsObject<SeasonPassDefinitionWrapper>(null);
                            if (wrapper?.Seasons != null)
                                allSeasons.AddRange(wrapper.Seasons);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A bad file drops only that mod's seasons; loading continues with the next
                    // mod.
                    QuestLog.Warning("system/errors", "[SeasonPass] Failed to load season definitions from mod '{0}': {1}", mod.Info.ModID, ex);
                }
            }

            // Seasons are not merged: two mods defining the same SeasonId both stay in the list.
            seasons = allSeasons;
            if (seasons.Count > 0)
                QuestLog.Important("system/loading", "[SeasonPass] Loaded {0} season definition(s) from content packs", seasons.Count);
        }

        private void PickActiveSeason()
        {
            var now = DateTime.UtcNow;
            // Takes the first season in list order whose start and end both parse and bracket the
            // current time, both ends inclusive. With overlapping windows the season from the
            // earlier-loaded mod wins.
            activeSeason = seasons.FirstOrDefault(s =>
            {
                var start = s.ParsedStart;
                var end = s.ParsedEnd;
                return start.HasValue && end.HasValue && now >= start.Value && now <= end.Value;
            });

            if (activeSeason != null)
                QuestLog.Important("system/loading", "[SeasonPass] Active season: {0} ({1} to {2})", activeSeason.SeasonId, activeSeason.StartDate, activeSeason.EndDate);
            else if (seasons.Count > 0)
                QuestLog.Important("system/loading", "[SeasonPass] No currently active season. Next: {0}", seasons.OrderBy(s => s.ParsedStart ?? DateTime.MaxValue).First().StartDate);
        }

        public SeasonPassPlayerState GetPlayerState(IServerPlayer player)
        {
            // Builds a fresh state object from the stored tree on every call, so edits to the
            // returned object have no effect until passed to SetPlayerState. A player with no tree
            // gets an empty state with a null season id, which AddXp treats as a different season.
            var tree = player.Entity.WatchedAttributes.GetTreeAttribute(StorageKey);
            if (tree == null) return new SeasonPassPlayerState();

            return new SeasonPassPlayerState
            {
                CurrentSeasonId   = tree.GetString("seasonId"),
                CurrentXp         = tree.GetInt("xp", 0),
                CurrentLevel      = tree.GetInt("level", 0),
                HasPremium        = tree.GetBool("premium", false),
                ClaimedFreeRewards    = GetStringSet(tree, "claimedFree"),
                ClaimedPremiumRewards = GetStringSet(tree, "claimedPremium"),
                DailyChallengesCompleted  = GetStringSet(tree, "dailyDone"),
                WeeklyChallengesCompleted = GetStringSet(tree, "weeklyDone"),
            };
        }

        public void SetPlayerState(IServerPlayer player, SeasonPassPlayerState state)
        {
            var attrs = player.Entity.WatchedAttributes;
            var tree = attrs.GetOrAddTreeAttribute(StorageKey);
            tree.SetString("seasonId", state.CurrentSeasonId);
            tree.SetInt("xp", state.CurrentXp);
            tree.SetInt("level", state.CurrentLevel);
            tree.SetBool("premium", state.HasPremium);
            tree.SetString("claimedFree", string.Join(",", state.ClaimedFreeRewards));
            tree.SetString("claimedPremium", string.Join(",", state.ClaimedPremiumRewards));
            tree.SetString("dailyDone", string.Join(",", state.DailyChallengesCompleted));
            tree.SetString("weeklyDone", string.Join(",", state.WeeklyChallengesCompleted));
            // Each set was written as one comma-joined string that GetStringSet splits again;
            // marking the subtree dirty flags the changed watched attributes for the engine's
            // sync.
            attrs.MarkPathDirty(StorageKey);
        }

        public void AddXp(IServerPlayer player, int amount)
        {
            // Entry point for every XP grant in this system; zero or negative amounts and a
            // missing active season are ignored.
            if (!config.Enabled || activeSeason == null || amount <= 0) return;

            var state = GetPlayerState(player);

            // If player is on a different season, reset
            if (state.CurrentSeasonId != activeSeason.SeasonId)
            {
                // XP, level and claims from an older season are dropped; only the premium flag
                // carries over.
                state = new SeasonPassPlayerState { CurrentSeasonId = activeSeason.SeasonId, HasPremium = state.HasPremium };
            }

            // Example: amount 50 with XpMultiplier 1.5 gives 75; the cast truncates, so 3 at 0.5
            // gives 1.
            var scaled = (int)(amount * config.XpMultiplier);
            state.CurrentXp += scaled;

            var leveledUp = false;
            // Spends XP on consecutive tiers until the next level has no tier or is unaffordable.
            // Example: level 0 with 90 XP gains 75 for 165; tier 1 costs 100, leaving 65 at level
            // 1; tier 2 costs 150, so the loop stops. CurrentXp thus holds only the leftover
            // toward the next tier.
            while (true)
            {
                // Tiers are matched by Level number, not list position, so a gap in numbering
                // stops levelling at the gap.
                var nextTier = activeSeason.Tiers.FirstOrDefault(t => t.Level == state.CurrentLevel + 1);
                if (nextTier == null) break;
                if (state.CurrentXp >= nextTier.XpRequired)
                {
                    state.CurrentXp -= nextTier.XpRequired;
                    state.CurrentLevel++;
                    leveledUp = true;
                }
                else break;
            }

            SetPlayerState(player, state);
            SyncToClient(player, state);
            if (leveledUp)
            {
                // The full sync goes first; this second packet carries only level, XP and premium
                // with LeveledUp set, and no claimed sets or season JSON.
                serverCh?.SendPacket(new SeasonPassSyncMessage
                {
                    SeasonId = state.CurrentSeasonId,
                    Level = state.CurrentLevel,
                    Xp = state.CurrentXp,
                    HasPremium = state.HasPremium,
                    LeveledUp = true
                }, player);
            }
        }

        /// <summary>
        /// Quest XP is QuestCompleteXp times difficulty, e.g. 50 × 2 = 100 before the multiplier.
        /// </summary>
        public void GrantXpFromQuest(IServerPlayer player, int questDifficulty = 1)
            => AddXp(player, config.QuestCompleteXp * questDifficulty);

        public void GrantXpFromAchievement(IServerPlayer player, EnumRarity rarity)
        {
            // Any rarity not listed falls back to the common amount.
            var xp = rarity switch
            {
                EnumRarity.Common    => config.AchievementCommonXp,
                EnumRarity.Uncommon  => config.AchievementUncommonXp,
                EnumRarity.Rare      => config.AchievementRareXp,
                EnumRarity.Epic      => config.AchievementEpicXp,
                EnumRarity.Legendary => config.AchievementLegendaryXp,
                EnumRarity.Mythic    => config.AchievementMythicXp,
                EnumRarity.Archaic   => config.AchievementArchaicXp,
                _                    => config.AchievementCommonXp,
            };
            AddXp(player, xp);
        }

        /// <summary>
        /// isTrial selects EncounterKillXp instead of BossKillXp.
        /// </summary>
        public void GrantXpFromBossKill(IServerPlayer player, bool isTrial = false)
            => AddXp(player, isTrial ? config.EncounterKillXp : config.BossKillXp);

        public void GrantXpFromDailyLogin(IServerPlayer player)
            => AddXp(player, config.DailyLoginXp);

        // ─────────────────────────────────────────
        // Client sync & claim handling
        // ─────────────────────────────────────────

        private void OnClaimRequest(IServerPlayer fromPlayer, SeasonPassClaimMessage msg)
        {
            // Checks the claim against stored state: the request is dropped silently, with no
            // reply, if the stored season differs from the active one, the tier does not exist,
            // the reward was already claimed, the level is not reached, premium is missing, or the
            // tier has no reward on that track.
            if (!config.Enabled || activeSeason == null) return;

            var state = GetPlayerState(fromPlayer);
            if (state.CurrentSeasonId != activeSeason.SeasonId) return;

            var tier = activeSeason.Tiers.FirstOrDefault(t => t.Level == msg.Level);
            if (tier == null) return;

            // Claim keys join level and track, e.g. level 3 premium gives "3:True"; free and
            // premium keys also live in separate sets.
            var claimKey = $"{msg.Level}:{msg.IsPremium}";
            var claimed = msg.IsPremium ? state.ClaimedPremiumRewards : state.ClaimedFreeRewards;
            if (claimed.Contains(claimKey)) return;
            if (state.CurrentLevel < msg.Level) return;
            if (msg.IsPremium && !state.HasPremium) return;

            var reward = msg.IsPremium ? tier.PremiumReward : tier.FreeReward;
            if (reward == null) return;

            // The reward is granted first, then the key is recorded and the state saved and
            // synced.
            GrantReward(fromPlayer, reward);
            claimed.Add(claimKey);
            SetPlayerState(fromPlayer, state);
            SyncToClient(fromPlayer, state);
        }

        private static HashSet<string> GetStringSet(ITreeAttribute tree, string key)
        {
            // Reverses the comma join in SetPlayerState: "1:False,3:False" becomes two entries,
            // and a missing or blank value yields an empty set.
            var str = tree.GetString(key, "");
            if (string.IsNullOrWhiteSpace(str)) return new HashSet<string>();
            return new HashSet<string>(str.Split(',', StringSplitOptions.RemoveEmptyEntries));
        }

        private void GrantReward(IServerPlayer player, SeasonPassRewardConfig reward)
        {
            if (reward == null) return;
            try
            {
                // Type is compared case-insensitively; any type other than item, title or
                // currency, or a null type, grants nothing. Exceptions from any branch are logged
                // and swallowed below, so the caller carries on.
                switch (reward.Type?.ToLowerInvariant())
                {
                    case "item":
                        if (!string.IsNullOrWhiteSpace(reward.ItemCode))
                        {
                            // An unknown item code gives null and the item reward is skipped
                            // without a log entry.
                            var item = sapi.World.GetItem(new AssetLocation(reward.ItemCode));
                            if (item != null)
                            {
                                // Amount is used as the stack size as given.
                                var stack = new ItemStack(item, reward.Amount);
                                RewardLog.Received(player, "Season pass", RewardLog.Stack(stack));
                                player.Entity.TryGiveItemStack(stack);
                            }
                        }
                        break;
                    case "title":
                        if (!string.IsNullOrWhiteSpace(reward.TitleId))
                        {
                            // If the title system is not loaded, no title is unlocked.
                            var titleSystem = sapi.ModLoader.GetModSystem<global::VsQuest.Systems.Titles.TitleSystem>();
                            titleSystem?.UnlockTitle(player, reward.TitleId);
                            RewardLog.Received(player, "Season pass", $"title {reward.TitleId}");
                        }
                        break;
                    case "currency":
                        if (!string.IsNullOrWhiteSpace(reward.CurrencyKey))
                        {
                            var balances = sapi.ModLoader.GetModSystem<global::VsQuest.Systems.Reputation.PlayerProgressionSystem>();
                            // Currency is added only when the progression system is present and
                            // the amount is positive.
                            if (balances != null && reward.CurrencyAmount > 0)
                                balances.AddCurrency(player.PlayerUID, reward.CurrencyKey, reward.CurrencyAmount);
                            RewardLog.Received(player, "Season pass", $"{reward.CurrencyAmount} {reward.CurrencyKey}");
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[SeasonPass] Failed to grant reward: {0}", ex);
            }
        }

        private void SyncToClient(IServerPlayer player, SeasonPassPlayerState state)
        {
            // No server channel exists when the feature is disabled, so nothing is sent then.
            if (serverCh == null) return;

            // TotalXpForLevel is the XpRequired of the next tier, or 0 at the top tier or with no
            // active season.
            int xpForNext = 0;
            var nextTier = activeSeason?.Tiers.FirstOrDefault(t => t.Level == state.CurrentLevel + 1);
            if (nextTier != null) xpForNext = nextTier.XpRequired;

            serverCh.SendPacket(new SeasonPassSyncMessage
            {
                SeasonId = state.CurrentSeasonId,
                Level = state.CurrentLevel,
                Xp = state.CurrentXp,
                TotalXpForLevel = xpForNext,
                HasPremium = state.HasPremium,
                ClaimedFree = state.ClaimedFreeRewards.ToArray(),
                ClaimedPremium = state.ClaimedPremiumRewards.ToArray(),
                SeasonJson = activeSeason == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(activeSeason),
                LeveledUp = false
            }, player);
        }

        private void OnClientSync(SeasonPassSyncMessage msg)
        {
            // A new object replaces clientState on every packet, so listeners should reread
            // ClientState rather than keep an old reference.
            clientState = new SeasonPassClientState
            {
                SeasonId = msg.SeasonId,
                Level = msg.Level,
                Xp = msg.Xp,
                TotalXpForLevel = msg.TotalXpForLevel,
                HasPremium = msg.HasPremium,
                ClaimedFreeRewards = msg.ClaimedFree?.ToHashSet() ?? new HashSet<string>(),
                ClaimedPremiumRewards = msg.ClaimedPremium?.ToHashSet() ?? new HashSet<string>(),
                JustLeveledUp = msg.LeveledUp
            };
            // The season the window draws comes with the full sync (the level-up packet has none).
            if (msg.SeasonJson != null)
            {
                // On the client the deserialized season also becomes the only entry in seasons.
                activeSeason = Newtonsoft.Json.JsonConvert.DeserializeObject<SeasonPassSeasonConfig>(msg.SeasonJson);
                seasons = new List<SeasonPassSeasonConfig> { activeSeason };
            }
            // Raised for both full syncs and level-up packets; JustLeveledUp tells them apart.
            ClientStateUpdated?.Invoke();
        }

        // ─────────────────────────────────────────
        // Accessors
        // ─────────────────────────────────────────

        public SeasonPassCoreConfig Config => config;
        public SeasonPassSeasonConfig ActiveSeason => activeSeason;
        public IReadOnlyList<SeasonPassSeasonConfig> AllSeasons => seasons;
        public SeasonPassClientState ClientState => clientState;
        /// <summary>
        /// The null check lets this return false if read before Start has set config.
        /// </summary>
        public bool IsEnabled => config?.Enabled ?? false;
    }

    // ─────────────────────────────────────────
    // Types
    // ─────────────────────────────────────────

    public class SeasonPassCoreConfig
    {
        /// <summary>
        /// Off by default, so a config without this flag disables the whole system.
        /// </summary>
        public bool Enabled { get; set; } = false;
        public string SeasonDefinitionsAsset { get; set; } = "brinevan:config/seasonpass.json";
        /// <summary>
        /// Applied in AddXp after the source amount is chosen, then truncated to int.
        /// </summary>
        public float XpMultiplier { get; set; } = 1f;
        public int QuestCompleteXp { get; set; } = 50;
        public int AchievementCommonXp { get; set; } = 5;
        public int AchievementUncommonXp { get; set; } = 10;
        public int AchievementRareXp { get; set; } = 25;
        public int AchievementEpicXp { get; set; } = 50;
        public int AchievementLegendaryXp { get; set; } = 100;
        public int AchievementMythicXp { get; set; } = 200;
        public int AchievementArchaicXp { get; set; } = 400;
        public int BossKillXp { get; set; } = 100;
        public int EncounterKillXp { get; set; } = 150;
        public int DailyLoginXp { get; set; } = 30;
        public int DailyChallengeCount { get; set; } = 3;
        public int WeeklyChallengeCount { get; set; } = 2;
        public int DailyChallengeXp { get; set; } = 100;
        public int WeeklyChallengeXp { get; set; } = 400;
    }

    public class SeasonPassSeasonConfig
    {
        public string SeasonId { get; set; }
        public string NameLangKey { get; set; }
        public string DescriptionLangKey { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string IconAsset { get; set; }

        /// <summary>
        /// Parsed on every access with DateTime.TryParse under the current culture; a missing or
        /// unparseable date gives null, and such a season can never become active.
        /// </summary>
        public DateTime? ParsedStart => DateTime.TryParse(StartDate, out var start) ? start : (DateTime?)null;
        public DateTime? ParsedEnd => DateTime.TryParse(EndDate, out var end) ? end : (DateTime?)null;

        public string CardColorHex { get; set; } = "#8B5CF6";
        public string CardAccentHex { get; set; } = "#F59E0B";
        /// <summary>
        /// Looked up by Level with FirstOrDefault, so if a level appears twice the first entry
        /// wins.
        /// </summary>
        public List<SeasonPassTierConfig> Tiers { get; set; } = new List<SeasonPassTierConfig>();
        public List<SeasonPassChallengeConfig> DailyChallenges { get; set; } = new List<SeasonPassChallengeConfig>();
        public List<SeasonPassChallengeConfig> WeeklyChallenges { get; set; } = new List<SeasonPassChallengeConfig>();
    }

    public class SeasonPassTierConfig
    {
        public int Level { get; set; }
        /// <summary>
        /// Cost of this tier alone, not a running total, since AddXp subtracts it from the leftover
        /// XP.
        /// </summary>
        public int XpRequired { get; set; }
        public SeasonPassRewardConfig FreeReward { get; set; }
        public SeasonPassRewardConfig PremiumReward { get; set; }
    }

    public class SeasonPassRewardConfig
    {
        /// <summary>
        /// Compared case-insensitively by GrantReward; only the fields matching the chosen type are
        /// read there.
        /// </summary>
        public string Type { get; set; }
        public string ItemCode { get; set; }
        public int Amount { get; set; }
        public string TitleId { get; set; }
        public string CurrencyKey { get; set; }
        public int CurrencyAmount { get; set; }
        public string LocalizationKey { get; set; }
    }

    public class SeasonPassChallengeConfig
    {
        public string Id { get; set; }
        public string DescriptionLangKey { get; set; }
        public string EventType { get; set; }
        public string TargetCode { get; set; }
        public int TargetQuantity { get; set; }
    }

    public class SeasonPassDefinitionWrapper
    {
        /// <summary>
        /// Matches the JSON root object; a file without a Seasons array contributes nothing.
        /// </summary>
        public List<SeasonPassSeasonConfig> Seasons { get; set; }
    }

    public class SeasonPassPlayerState
    {
        public string CurrentSeasonId { get; set; }
        public int CurrentXp { get; set; }
        public int CurrentLevel { get; set; }
        public bool HasPremium { get; set; }
        /// <summary>
        /// Holds claim keys in level:track form, e.g. "3:False" for the free reward of level 3.
        /// </summary>
        public HashSet<string> ClaimedFreeRewards { get; set; } = new HashSet<string>();
        public HashSet<string> ClaimedPremiumRewards { get; set; } = new HashSet<string>();
        public HashSet<string> DailyChallengesCompleted { get; set; } = new HashSet<string>();
        public HashSet<string> WeeklyChallengesCompleted { get; set; } = new HashSet<string>();
    }

    public class SeasonPassClientState
    {
        public string SeasonId { get; set; }
        public int Level { get; set; }
        public int Xp { get; set; }
        /// <summary>
        /// XP cost of the next tier as sent by the server; 0 at the top tier.
        /// </summary>
        public int TotalXpForLevel { get; set; }
        public bool HasPremium { get; set; }
        public HashSet<string> ClaimedFreeRewards { get; set; } = new HashSet<string>();
        public HashSet<string> ClaimedPremiumRewards { get; set; } = new HashSet<string>();
        public bool JustLeveledUp { get; set; }
    }
}
