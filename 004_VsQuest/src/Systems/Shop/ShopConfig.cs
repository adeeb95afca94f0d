/*
 * Plain data classes describing shops as loaded from JSON. A wrapper holds a list of shops, and
 * each shop carries currency, reputation and encounter links, localized UI text, case settings and
 * its items. Field initializers are the defaults kept when the data omits a field, such as the
 * "default" currency, a stack size of 1 and the English UI strings. Items can carry a cost, rune
 * currency rewards, bundles, bonus drops or case contents drawn from pools, weighted rarities or
 * random tiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Shop
{
    [Serializable]
    public class ShopConfig
    {
        public string shopId;
        public string eventId;
        public string nameKey;
        public string currency = "default";

        public ShopCaseConfig cases;
        public List<ShopItemConfig> items = new List<ShopItemConfig>();

        public string freeItemBorderColor;
        public string requiredQuestId;
        public int requiredReputation;
        /// <summary>
        /// GenericShopContextProvider uses this key for the NPC reputation value, the progression
        /// fallback reputation and the NPC rank definition. When it is blank, the NPC and
        /// progression reputation sources are skipped.
        /// </summary>
        public string reputationKey;
        public string encounterId;
        public string purchaseSound;

        public ShopLocalizationConfig localization;
        public ShopRuneCurrencyConfig[] runeCurrencies;
        public string caseTheme;
        public float caseDuration;
    }

    [Serializable]
    public class ShopRuneCurrencyConfig
    {
        public string runeId;
        public string nameKey;
        public string color;
    }

    [Serializable]
    public class ShopLocalizationConfig
    {
        public string shopTitle = "Shop";
        public string reputationLabel = "Reputation";
        public string currencyName = "Currency";
        public string currencyColor = "";
        public Dictionary<string, string> currencyNames = new Dictionary<string, string>();
        public Dictionary<string, string> currencyColors = new Dictionary<string, string>();
        /// <summary>
        /// Defaults are composite format strings. This one takes three arguments, confirmBody takes
        /// two, and the caller must supply at least as many arguments as the highest placeholder
        /// index requires.
        /// </summary>
        public string nextRankText = "To {0}: {1}/{2}";
        public string confirmBody = "Buy {0} for {1}?";
        public string purchased = "Purchased: {0} ({1})";
        public string notEnoughShards = "Not enough currency.";
        public string locked = "You lack experience.";
        public string caseOpeningTitle = "Opening...";
        public string caseOpeningDefaultTitle = "Opening...";
        public string caseOpeningHint = "";
        public string caseTierLabelPrefix = "";
        public string tabShop = "Shop";
        public string tabStats = "Stats";
        public string masteryText = "Mastery: {0} kills";
        public string trialsCompletedText = "Trials completed: {0}/{1}";
        public string statsTitle = "Personal Stats";
        public string statsEmpty = "No data. Kill a boss to see stats.";
        public string statsColBoss = "Boss";
        public string statsColTier = "Tier";
        public string statsColKills = "Kills";
        public string statsColTime = "Time";
        public string statsColDeathless = "Deathless";
        public string statsTimeMin = "{0} min";
        public string tooltipContents = "Contents: {0}";
        public string tooltipChances = "Chances: {0}";
        public string tooltipOpened = "Opened: {0}";
        /// <summary>
        /// {0:0.#} prints at most one decimal and {1:0} a whole number. For example, 1.26 and 29.6
        /// give "+Shim.1.3%/30%".
        /// </summary>
        public string tooltipShimmering = "+Shim.{0:0.#}%/{1:0}%";
        public string tooltipRadiant = "+Rad.{0:0.#}%/{1:0}%";
        public string tooltipAbyssal = "+Aby.{0:0.#}%/{1:0}%";
        public string tooltipGuarantee = "Guarantee:";
        public string tooltipRadiantLabel = "Radiant";
        public string tooltipAbyssalLabel = "Abyssal";
        public string currencyShort = "cur";
        public string itemLocked = "[Locked]";
        public string itemPurchased = "[Purchased]";
        public string itemRepLocked = "Rep: {0}/{1}";
        public string itemRepNeeded = "Requires {0} more reputation";
        public string itemRepRequired = "(req. rep: {0})";
        /// <summary>
        /// Unlike its neighbours, this default is a language key rather than literal display text.
        /// </summary>
        public string itemFree = "brinevan:shop-item-free";
        public string buyButton = "Buy";
        public string confirmTitle = "Confirm Purchase";
        public string confirmBuy = "Buy";
        public string confirmCancel = "Cancel";
        public string challengesHeader = "";
    }

    [Serializable]
    public class ShopItemConfig
    {
        public string itemCode;
        public int cost;
        public string costCurrency;
        public string costItem;
        public int    costItemCount;
        public ShopRuneCurrencyReward runeCurrency;
        public int stackSize = 1;
        public ShopBonusDropConfig bonusDrop;
        public int requiredReputation;
        public int maxPurchases;
        public int caseTier;
        public string[] casePool;
        /// <summary>
        /// JsonIgnore keeps these arrays out of JSON in both directions, so they can only be set by
        /// code at runtime.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public string[] reelExtraCodes;
        [Newtonsoft.Json.JsonIgnore] public string[] reelCurrencyCodes;
        public int fixedQuality;
        public ShopCaseRarity[] caseRarities;
        public string caseOpenCurrency;
        /// <summary>
        /// Defaults to 1 when omitted, so opening a case costs one unit of caseOpenCurrency unless
        /// the data says otherwise.
        /// </summary>
        public int    caseOpenCurrencyAmount = 1;
        public string[] bundleItems;
        public string caseOpenSound;
        public string caseTickSound;
        public string caseResultSound;
        public string nameKey;
        public string displayName;
        public string purchaseSound;
        public string customIconKey;
        public string caseTheme;
        public float caseDuration;
        public int requiredCompletedQuests;
        public string[] requiredCompletedQuestIds;
        public int weeklyCooldownHours;
        public bool isHiddenUntilUnlocked;

        // Random case tier selection (per-item)
        public RandomCaseTier[] randomCaseTiers;
    }

    [Serializable]
    public class RandomCaseTier
    {
        public int    caseTier;      // Tier to pick from this slot
        public int    weight;        // Relative weight for picking this slot
        public string[] casePool;    // Pool of items for this tier
    }

    [Serializable]
    public class ShopCaseRarity
    {
        public string id;
        public string color;
        public string[] items;
        /// <summary>
        /// When a rarity omits these numbers, it gets weight 1 and a fixed quantity of exactly 1.
        /// </summary>
        public int weight = 1;
        public int minQuantity = 1;
        public int maxQuantity = 1;
    }

    /// <summary>
    /// Unlike its sibling classes, this one has no Serializable attribute. Its dictionaries are
    /// keyed by integers that the data supplies.
    /// </summary>
    public class ShopCaseConfig
    {
        public ShopPityConfig pity;
        public Dictionary<int, int[]> qualityWeights;
        public Dictionary<int, Systems.Progression.CaseProgressionTierConfig> progression;
        public string[] qualityNameKeys;
        public string[] qualityIds;
    }

    [Serializable]
    public class ShopBonusDropConfig
    {
        public float baseChance;
        public float chancePerMiss;
        public float maxChance;
        public ShopBonusDropPool[] pools;
        public ShopRareDrop[] rare;
    }

    [Serializable]
    public class ShopBonusDropPool
    {
        public string[] items;
        /// <summary>
        /// Defaults of tier 1 and weight 1 apply when a pool leaves them out.
        /// </summary>
        public int caseTier = 1;
        public int weight = 1;
    }

    [Serializable]
    public class ShopRareDrop
    {
        public string item;
        public float chance;
    }

    [Serializable]
    public class ShopRuneCurrencyReward
    {
        public string runeId;
        public int    minAmount;
        public int    maxAmount;
        public string notifyLangKey;
    }

    [Serializable]
    public class ShopPityConfig
    {
        /// <summary>
        /// Defaults of 15 and 50 opens apply when the data omits these counts. qualityOpens stays
        /// null unless it is given.
        /// </summary>
        public int radiantOpens = 15;
        public int abyssalOpens = 50;
        public Dictionary<int, int> qualityOpens;
        public string pityDefinitionPrefix;
    }

    [Serializable]
    public class ShopConfigWrapper
    {
        /// <summary>
        /// Root object of the shop data. The list stays null when the JSON has no shops field.
        /// </summary>
        public List<ShopConfig> shops;
    }
}
