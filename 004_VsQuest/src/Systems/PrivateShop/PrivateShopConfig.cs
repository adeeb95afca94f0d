/*
 * Plain data classes that describe one private shop: its currency, survey settings, categories,
 * items for sale and custom entries, plus per-item stock, cooldown, gates, held-item discounts and
 * reward actions. They have no behaviour, only public fields and their starting values, which hold
 * for any field left unset after construction.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.PrivateShop
{
    public class PrivateShopConfig
    {
        public string id;
        public string titleLangKey;
        public string currencyItemCode;      // e.g. game:gear-rusty
        public string surveyAttribute;
        public string surveyQuizId;           // optional: dialogue quiz id
        public int    surveyAllowanceBonus;
        public string surveyRewardNotifyKey;
        public List<ShopCategory> categories;
        /// <summary>
        /// Starts as an empty list, so it is not null unless reassigned, unlike categories and
        /// customItems, which start null.
        /// </summary>
        public List<PrivateShopItem> items = new List<PrivateShopItem>();
        public PrivateShopCustomEntry customAllowance;
        public PrivateShopCustomEntry customMaxAreas;
        public List<PrivateShopCustomEntry> customItems;
        public string discountAttribute;
        /// <summary>
        /// Starts at 1 rather than the int default of 0.
        /// </summary>
        public int surveyPassedThreshold = 1;
    }

    public class ShopCategory
    {
        public string id;
        public string titleLangKey;
    }

    public class PrivateShopItem
    {
        public string id;
        public string titleLangKey;
        public string subtitleLangKey;
        public string iconItemCode;
        public string iconUcontents;
        /// <summary>
        /// Nullable, so an unset quantity stays distinct from an explicit 0, which a plain int
        /// could not show.
        /// </summary>
        public int? quantity;
        public int    cost;
        public string category;

        public int addAllowance;
        public int addMaxAreas;
        public List<ShopRewardAction> rewards;

        // Stock
        public int maxPurchases;
        public double restockHours = 0;

        // Cooldowns
        public double cooldownHours = 0;

        // Gates
        public string requiredQuest;
        public ShopReputationRequirement requiredReputation;

        // Held-item gate/discount
        public ShopItemRequirement requiredItem;
        public ShopDiscountItem discountItem;

        // Tactile feedback
        public string soundAsset;
        public string notifyLangKey;
        public bool confirmBeforeBuy;

        public string tooltipLangKey;
    }

    public class ShopRewardAction
    {
        public string action;
        public List<string> args;
    }

    public class ShopReputationRequirement
    {
        public string id;
        public int    min;
        /// <summary>
        /// Defaults to "npc" when no scope is given.
        /// </summary>
        public string scope = "npc";
    }

    public class ShopItemRequirement
    {
        public string code;
        public int    amount = 1;
    }

    public class ShopDiscountItem
    {
        public string code;
        public int    amount = 1;
        public int    discountedCost;
        public bool   requireEmpty;
        /// <summary>
        /// Unlike the other booleans here, this one starts true. With amount at 1, a discount entry
        /// that sets only code and discountedCost asks for one item and starts with consume set.
        /// </summary>
        public bool   consume = true;
    }

    public class PrivateShopCustomEntry
    {
        public string id;
        public string titleLangKey;
        public string hintLangKey;
        public int    costPerUnit;
        public string soundAsset;
        public string notifyLangKey;
        public string inputItemCode;
        public string outputItemCode;
        public int    outputPerUnit;
        public string extraInputItemCode;
        public int    unitSize = 1;
        public int    defaultQuantity = 1;
        public int    minQuantity = 1;
        /// <summary>
        /// Starts at 0 while minQuantity and defaultQuantity start at 1, so unset entries have a
        /// maximum below their minimum.
        /// </summary>
        public int    maxQuantity = 0;
        public int    extraInputPerUnit = 1;
    }
}
