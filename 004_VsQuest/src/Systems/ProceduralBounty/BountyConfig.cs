/*
 * Builds one bounty configuration by visiting every loaded mod and reading the bounty JSON assets
 * from that mod's own domain, merging each file into a set of defaults. The first pools file
 * replaces the built-in pools, and later ones only extend its target lists and fund item bands.
 * Rarities and seasonal sets accumulate from all mods. Player-task, PvP and fund settings are
 * replaced whole by each file found, so the last mod in load order wins. Shop categories merge by
 * Id. Each file that fails to parse is logged and skipped, and the remaining classes describe the
 * shapes those files deserialize into.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using ArcanumLib.Assets;

namespace VsQuest.Systems.ProceduralBounty
{
    public static class BountyConfigLoader
    {
        public static BountyConfig Load(ICoreAPI api)
        {
            var config = new BountyConfig();
            // Records whether any mod has supplied pools yet, so the first file replaces the
            // defaults instead of being appended to them.
            bool poolsLoaded = false;

            foreach (var mod in api.ModLoader.Mods)
            {
                // Assets are looked up under each mod's ModID, so a mod contributes only the files
                // it ships at these paths.
                var domain = mod.Info.ModID;

                TryLoadSingle<BountyPoolsConfig>(api, domain, "config/bounty/pools.json", config.Pools, merged =>
                {
                    if (merged == null) return;
                    // The first pools file also fixes every non-list setting, such as demand
                    // pairs, reward keys, amounts, chances, reward items and the sound; later
                    // files cannot change those.
                    if (!poolsLoaded)
                    {
                        config.Pools = merged;
                        poolsLoaded = true;
                        return;
                    }
                    // Later pools files are appended without deduplication, so a target listed by
                    // two mods appears once per file.
                    config.Pools.KillTargets.AddRange(merged.KillTargets);
                    config.Pools.GatherTargets.AddRange(merged.GatherTargets);
                    config.Pools.BlockTargets.AddRange(merged.BlockTargets);
                    config.Pools.CompleteEncounterTargets.AddRange(merged.CompleteEncounterTargets);
                    config.Pools.KillTargetEntries.AddRange(merged.KillTargetEntries);
                    config.Pools.GatherTargetEntries.AddRange(merged.GatherTargetEntries);
                    config.Pools.BlockTargetEntries.AddRange(merged.BlockTargetEntries);
                    config.Pools.EncounterTargetEntries.AddRange(merged.EncounterTargetEntries);
                    config.Pools.FundItemBands.AddRange(merged.FundItemBands);
                });

                TryLoadSingle<List<BountyRarityConfig>>(api, domain, "config/bounty/rarities.json", config.Rarities, merged =>
                {
                    // Rarities from every mod are appended as they are, so two rarities with the
                    // same Id both remain.
                    if (merged != null) config.Rarities.AddRange(merged);
                });

                // Every seasonal asset under this domain's seasonal folder is loaded, and any
                // entry that deserialized to null is skipped.
                var loadedSeasonal = ModAssetLoader.LoadAll<BountySeasonalConfig>(api, "config/bounty/seasonal", domain);
                foreach (var item in loadedSeasonal)
                {
                    if (item.Value != null) config.Seasonal.Add(item.Value);
                }

                TryLoadSingle<BountyPlayerTasksConfig>(api, domain, "config/bounty/player-tasks.json", config.PlayerTasks, merged =>
                {
                    // The section is replaced entirely, not merged field by field, so a later file
                    // resets any field it leaves out to that class's defaults.
                    if (merged != null) config.PlayerTasks = merged;
                });

                TryLoadSingle<BountyPvPConfig>(api, domain, "config/bounty/pvp.json", config.PvP, merged =>
                {
                    if (merged != null) config.PvP = merged;
                });

                TryLoadSingle<BountyFundConfig>(api, domain, "config/bounty/fund.json", config.Fund, merged =>
                {
                    if (merged != null) config.Fund = merged;
                });

                TryLoadSingle<BountyShopConfig>(api, domain, "config/bounty/shop.json", config.Shop, merged =>
                {
                    if (merged == null) return;
                    // Enabled can only move from true to false here, so a single disabling file
                    // wins whatever the load order.
                    if (!merged.Enabled) config.Shop.Enabled = false; // disable if any mod disables it
                    if (merged.Categories != null)
                    {
                        foreach (var cat in merged.Categories)
                        {
                            // A category without a usable Id is dropped.
                            if (cat == null || string.IsNullOrWhiteSpace(cat.Id)) continue;
                            // Ids are compared ignoring case. A new Id adds the whole category. A
                            // matching Id only adds its items, so the first category's name key,
                            // colour and reputation requirement are kept.
                            var target = config.Shop.Categories.Find(c => string.Equals(c.Id, cat.Id, StringComparison.OrdinalIgnoreCase));
                            if (target == null)
                            {
                                config.Shop.Categories.Add(cat);
                            }
                            else if (cat.Items != null)
                            {
                                target.Items.AddRange(cat.Items);
                            }
                        }
                    }
                });
            }

            return config;
        }

        /// <summary>
        /// Reads one JSON asset, deserializes it to T and passes any non-null result to merge. A
        /// missing asset is skipped silently. Merge runs inside the try, so an exception from
        /// either deserialization or merging is logged with the path and domain, and that file
        /// contributes nothing.
        /// </summary>
        private static void TryLoadSingle<T>(ICoreAPI api, string domain, string path, T current, System.Action<T> merge) where T : class, new()
        {
            var asset = api.Assets.TryGet(new AssetLocation(domain, path), true);
            if (asset == null) return;

            try
            {
                var data = asset.ToObject<T>();
                if (data != null) merge(data);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[Bounty] Failed to load {0} from {1}: {2}", path, domain, ex);
            }
        }
    }

    /// <summary>
    /// Every section starts as a default instance, so a game that ships no bounty files still gets
    /// a complete configuration.
    /// </summary>
    public class BountyConfig
    {
        public BountyPoolsConfig Pools { get; set; } = new BountyPoolsConfig();
        public List<BountyRarityConfig> Rarities { get; set; } = new List<BountyRarityConfig>();
        public List<BountySeasonalConfig> Seasonal { get; set; } = new List<BountySeasonalConfig>();
        public int MaxActiveServerContracts { get; set; } = 2;
        public BountyPlayerTasksConfig PlayerTasks { get; set; } = new BountyPlayerTasksConfig();
        public BountyPvPConfig PvP { get; set; } = new BountyPvPConfig();
        public BountyFundConfig Fund { get; set; } = new BountyFundConfig();
        public BountyShopConfig Shop { get; set; } = new BountyShopConfig();
    }

    public class BountyPoolsConfig
    {
        public List<string> KillTargets { get; set; } = new List<string>();
        public List<string> GatherTargets { get; set; } = new List<string>();
        public List<string> BlockTargets { get; set; } = new List<string>();
        public List<string> CompleteEncounterTargets { get; set; } = new List<string>();
        /// <summary>
        /// The demand settings are two-element arrays of bounds; by default kill targets run from 5
        /// to 30 and encounters from 1 to 1.
        /// </summary>
        public int[] KillDemand { get; set; } = new[] { 5, 30 };
        public int[] GatherDemand { get; set; } = new[] { 5, 32 };
        public int[] BlockDemand { get; set; } = new[] { 10, 64 };
        public int[] CompleteEncounterDemand { get; set; } = new[] { 1, 1 };
        public string RewardCurrencyKey { get; set; }
        public string RewardReputationKey { get; set; }
        public int[] RewardCurrencyAmount { get; set; } = new[] { 5, 20 };
        public int[] RewardReputationAmount { get; set; } = new[] { 0, 0 };
        public int[] CompleteEncounterReputationAmount { get; set; } = new[] { 5, 15 };
        public List<BountyRewardItemConfig> RewardItems { get; set; } = new List<BountyRewardItemConfig>();
        /// <summary>
        /// Chances are fractions, so 0.25 is one in four and 1.0 is certain.
        /// </summary>
        public double RewardItemBonusChance { get; set; } = 0.25;
        public double RewardItemEmptyFundChance { get; set; } = 1.0;
        /// <summary>
        /// These weighted entry lists sit alongside the plain code lists above, and Load appends
        /// both kinds from later pools files.
        /// </summary>
        public List<BountyTargetConfig> KillTargetEntries { get; set; } = new List<BountyTargetConfig>();
        public List<BountyTargetConfig> GatherTargetEntries { get; set; } = new List<BountyTargetConfig>();
        public List<BountyTargetConfig> BlockTargetEntries { get; set; } = new List<BountyTargetConfig>();
        public List<BountyTargetConfig> EncounterTargetEntries { get; set; } = new List<BountyTargetConfig>();
        public int MaxFundItemRewards { get; set; } = 1;
        /// <summary>
        /// Load appends fund item bands from every pools file after the first, just like the target
        /// lists.
        /// </summary>
        public List<BountyFundItemBandConfig> FundItemBands { get; set; } = new List<BountyFundItemBandConfig>();
        public string CompleteSound { get; set; } = "sounds/tutorialstepsuccess";
    }

    public class BountyFundItemBandConfig
    {
        public string Match { get; set; }
        public List<string> AllowedRarities { get; set; } = new List<string>();
        public int Weight { get; set; } = 1;
    }

    public class BountyTargetConfig
    {
        public string Code { get; set; }
        public string Kind { get; set; }
        /// <summary>
        /// The weight defaults to 1, so an entry that omits it is weighted equally with other
        /// unweighted entries.
        /// </summary>
        public int Weight { get; set; } = 1;
        public int[] Demand { get; set; }
        public List<string> AllowedRarities { get; set; } = new List<string>();
        public double RewardMultiplier { get; set; } = 1.0;
        /// <summary>
        /// The default dictionary compares keys ignoring case, so "Rare" and "rare" address the
        /// same entry.
        /// </summary>
        public Dictionary<string, int[]> DemandByRarity { get; set; } = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        public List<string> ExcludedTargetCodes { get; set; } = new List<string>();

        public string TargetName { get; set; }
    }

    public class BountyRewardItemConfig
    {
        public string ItemCode { get; set; }
        public int Weight { get; set; } = 1;
        /// <summary>[min, max] default amount range.</summary>
        public int[] Amount { get; set; } = new[] { 1, 1 };
        /// <summary>Optional per-rarity [min, max] overrides, keyed by rarity id.</summary>
        public Dictionary<string, int[]> AmountByRarity { get; set; } = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        public bool ScaleAmount { get; set; } = true;
        public List<string> AllowedRarities { get; set; } = new List<string>();
    }

    public class BountyRarityConfig
    {
        public string Id { get; set; }
        /// <summary>
        /// Weight, per-player limit and the two multipliers default to values that leave a rarity
        /// neutral unless a file sets them.
        /// </summary>
        public int Weight { get; set; } = 1;
        public int MaxActivePerPlayer { get; set; } = 1;
        public double RefreshHours { get; set; } = 24.0;
        public int ContractsPerRotation { get; set; } = 1;
        /// <summary>When set, overrides <see cref="ContractsPerRotation"/> with a roll in [min, max] (inclusive).</summary>
        public int[] ContractsPerRotationRange { get; set; }
        public double RewardMultiplier { get; set; } = 1.0;
        public double DemandMultiplier { get; set; } = 1.0;
        /// <summary>
        /// ExpireDays defaults to 0.0, and so do both bounds below.
        /// </summary>
        public double ExpireDays { get; set; } = 0.0;
        /// <summary>When set with non-zero range, overrides ExpireDays with a uniform random value in [min, max].</summary>
        public double ExpireDaysMin { get; set; } = 0.0;
        public double ExpireDaysMax { get; set; } = 0.0;
        /// <summary>Optional HTML hex color for UI accents, for example #33cc33.</summary>
        public string ColorHex { get; set; }
    }

    public class BountySeasonalConfig
    {
        public string Id { get; set; }
        /// <summary>
        /// Months are kept as the strings given in the file.
        /// </summary>
        public List<string> Months { get; set; } = new List<string>();
        public List<BountySeasonalTemplate> Templates { get; set; } = new List<BountySeasonalTemplate>();
    }

    public class BountySeasonalTemplate
    {
        public string Kind { get; set; }
        public string Target { get; set; }
        /// <summary>
        /// Each template has its own demand pair, which defaults to 10 to 30 when a file omits it.
        /// </summary>
        public int[] Demand { get; set; } = new[] { 10, 30 };
        public int Weight { get; set; } = 1;
        public double RewardMultiplier { get; set; } = 1.0;
        // Optional display name for the target.
        public string TargetName { get; set; }
    }

    public class BountyPlayerTasksConfig
    {
        public bool Enabled { get; set; } = true;
        public int MaxActivePostsPerPlayer { get; set; } = 3;
        public int MaxActiveClaimsPerPlayer { get; set; } = 5;
        public int MaxDemand { get; set; } = 64;
        /// <summary>
        /// By default players may post only these three kinds, and "complete_encounter" is not
        /// among them.
        /// </summary>
        public List<string> AllowedKinds { get; set; } = new List<string> { "gather_item", "break_block", "kill_entity" };
        public double PostCooldownHours { get; set; } = 1.0;
        /// <summary>Legacy single expire; used when ExpireDaysMin and ExpireDaysMax are both 0.</summary>
        public double ExpireDays { get; set; } = 7.0;
        /// <summary>When set with non-zero range, each new player contract gets a random ExpireDays in [min, max].</summary>
        public double ExpireDaysMin { get; set; } = 30.0;
        public double ExpireDaysMax { get; set; } = 360.0;
        /// <summary>
        /// RewardSlotCount and the length limits are plain counts that a player-tasks file can
        /// override.
        /// </summary>
        public int RewardSlotCount { get; set; } = 4;
        public int MaxTitleLength { get; set; } = 64;
        public int MaxDescriptionLength { get; set; } = 256;
        /// <summary>0-1, fraction of submitted reward value donated to the central fund.</summary>
        public double AuthorTaxPercent { get; set; } = 0.10;
    }

    public class BountyPvPConfig
    {
        public bool Enabled { get; set; } = true;
        public bool RequireKnownProfile { get; set; } = true;
        public int MaxActivePerTarget { get; set; } = 1;
        public double PerAuthorTargetCooldownHours { get; set; } = 48.0;
        public double TargetCooldownHours { get; set; } = 4.0;
        public double PostCooldownHours { get; set; } = 24.0;
        /// <summary>
        /// PvP cooldowns are given in hours and expiry in days, and each can be overridden by a PvP
        /// file.
        /// </summary>
        public double ExpireDays { get; set; } = 14.0;
    }

    public class BountyFundConfig
    {
        public bool Enabled { get; set; } = true;
        public bool DonationEnabled { get; set; } = true;
        /// <summary>
        /// Donations are on by default, and generation is not skipped for an empty fund.
        /// </summary>
        public bool SkipGenerationWhenEmpty { get; set; } = false;
        public int DonationSlotCount { get; set; } = 8;
    }

    public class BountyShopConfig
    {
        public bool Enabled { get; set; } = true;
        public string PurchaseSound { get; set; } = "game:sounds/player/coin1";
        /// <summary>
        /// The shop's Enabled flag is the one Load can only switch off.
        /// </summary>
        public double RestockDays { get; set; } = 500.0;
        public List<BountyShopCategory> Categories { get; set; } = new List<BountyShopCategory>();
    }

    public class BountyShopCategory
    {
        public string Id { get; set; }
        public string NameKey { get; set; }
        public string ColorHex { get; set; }
        public int RequiredReputation { get; set; } = 0;
        /// <summary>
        /// Items are appended across mods when categories share an Id.
        /// </summary>
        public List<BountyShopItemConfig> Items { get; set; } = new List<BountyShopItemConfig>();
    }

    public class BountyShopItemConfig
    {
        public string Id { get; set; }
        public string ItemCode { get; set; }
        /// <summary>
        /// Cost defaults to 0 and StackSize to 1 when the file omits them.
        /// </summary>
        public int Cost { get; set; } = 0;
        public int StackSize { get; set; } = 1;
        public int MaxPurchases { get; set; } = -1; // -1 = unlimited, N>0 = limited total across all players
        public int RequiredReputation { get; set; } = 0; // 0 = no requirement, N>0 = requires N reputation in the category
        public string NameKey { get; set; }
    }
}
