/*
 * Works out how much currency a player gets back for disenchanting an item, using a shop's own
 * price list. An item qualifies only if the shop sells it directly or inside a case pool, for a
 * positive cost in the shop's currency. The refund is the cheapest per-unit price found for that
 * item, scaled by a quality multiplier between 0.35 and 0.60, times the stack size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using VsQuest.Systems.Shop;

namespace VsQuest.Systems.Disenchant
{
    public static class DisenchantService
    {
        /// <summary>
        /// Refund fraction bounds: an item with no quality gets the minimum, and one at the highest
        /// bonus of any registered quality gets the maximum.
        /// </summary>
        private const float MinQualityRefund = 0.35f;
        private const float MaxQualityRefund = 0.60f;

        /// <summary>
        /// Resolves the shop config through the handler registered for shopId. An unknown shop
        /// gives 0.
        /// </summary>
        public static int CalculateValue(Vintagestory.API.Server.ICoreServerAPI sapi, string shopId, ItemStack? stack)
        {
            if (string.IsNullOrWhiteSpace(shopId) || stack?.Collectible == null) return 0;
            if (!ShopContextRegistry.TryGetHandler(shopId, out ShopNetworkHandler? sharedHandler)) return 0;

            ShopConfig? shop = sharedHandler.GetShopConfig(shopId);
            return CalculateValue(shop, stack);
        }

        /// <summary>
        /// Example: the shop sells 4 of an item for 20, so one unit costs 5. A stack of 3 with no
        /// quality gives 5 × 0.35 × 3 = 5.25, truncated to 5.
        /// </summary>
        public static int CalculateValue(ShopConfig? shop, ItemStack? stack)
        {
            if (shop?.items == null || shop.items.Count == 0 || stack?.Collectible == null) return 0;
            if (!CanDisenchantItem(shop, stack)) return 0;

            string itemCode = stack.Collectible.Code?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(itemCode)) return 0;

            float baseValue = FindBestSourceValue(shop, itemCode);
            if (baseValue <= 0f) return 0;

            float qualityMultiplier = GetQualityMultiplier(stack);
            return Math.Max(0, (int)(baseValue * qualityMultiplier * stack.StackSize));
        }

        /// <summary>
        /// Rebuilds the full allowed-code set on every call; the match ignores case.
        /// </summary>
        public static bool CanDisenchantItem(ShopConfig? shop, ItemStack? stack)
        {
            if (shop == null || stack?.Collectible?.Code == null) return false;
            string itemCode = stack.Collectible.Code.ToString();
            var allowedCodes = GetDisenchantableItemCodes(shop);
            return !string.IsNullOrWhiteSpace(itemCode) && allowedCodes.Contains(itemCode);
        }

        /// <summary>
        /// A blank costCurrency counts as the shop's own currency. Codes starting with "case:" are
        /// left out as direct entries, but the codes in their pools are added.
        /// </summary>
        public static HashSet<string> GetDisenchantableItemCodes(ShopConfig? shop)
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (shop?.items == null) return codes;

            foreach (var item in shop.items)
            {
                if (item == null) continue;
                if (!string.IsNullOrWhiteSpace(item.costCurrency) &&
                    !string.Equals(item.costCurrency, shop.currency, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (item.cost <= 0) continue;

                if (!string.IsNullOrWhiteSpace(item.itemCode) &&
                    !item.itemCode.StartsWith("case:", StringComparison.OrdinalIgnoreCase))
                    codes.Add(item.itemCode);

                if (item.casePool != null)
                {
                    foreach (var poolCode in item.casePool)
                    {
                        if (!string.IsNullOrWhiteSpace(poolCode))
                            codes.Add(poolCode);
                    }
                }
            }

            return codes;
        }

        /// <summary>
        /// Maps every disenchantable code to its source value using the same lookup as
        /// CalculateValue.
        /// </summary>
        public static Dictionary<string, float> BuildBaseValueMap(ShopConfig? shop)
        {
            var map = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            if (shop == null) return map;

            foreach (string itemCode in GetDisenchantableItemCodes(shop))
            {
                if (string.IsNullOrWhiteSpace(itemCode)) continue;
                map[itemCode] = FindBestSourceValue(shop, itemCode);
            }

            return map;
        }

        /// <summary>
        /// Keeps the lowest price found, with 0 meaning nothing has matched yet. Direct listings
        /// are priced per unit by dividing the cost by the stack size, which is taken as at least
        /// 1. A case containing the item counts at the full case cost, not divided by pool size.
        /// </summary>
        private static float FindBestSourceValue(ShopConfig shop, string itemCode)
        {
            float best = 0f;

            foreach (var item in shop.items)
            {
                if (item == null) continue;

                bool currencyMatches = string.IsNullOrWhiteSpace(item.costCurrency) ||
                                       string.Equals(item.costCurrency, shop.currency, StringComparison.OrdinalIgnoreCase);
                if (!currencyMatches) continue;

                if (string.Equals(item.itemCode, itemCode, StringComparison.OrdinalIgnoreCase))
                {
                    if (item.cost > 0)
                    {
                        int stackSize = Math.Max(1, item.stackSize);
                        float perUnit = (float)item.cost / stackSize;
                        if (best == 0f || perUnit < best) best = perUnit;
                    }
                }

                if (item.cost > 0 && item.casePool != null &&
                    item.casePool.Any(poolCode => string.Equals(poolCode, itemCode, StringComparison.OrdinalIgnoreCase)))
                {
                    if (best == 0f || item.cost < best) best = item.cost;
                }
            }

            return best;
        }

        /// <summary>
        /// Scales linearly with the bonus relative to the highest registered bonus. For example,
        /// with a maximum of 50 and a bonus of 25, progress is 0.5 and the multiplier is 0.35 + 0.5
        /// × 0.25 = 0.475.
        /// </summary>
        public static float GetQualityMultiplier(ItemStack stack)
        {
            if (stack?.Attributes == null) return MinQualityRefund;

            string qualityId = stack.Attributes.GetString("brinevan:qualityId", null);
            float bonusPercent = stack.Attributes.GetFloat("brinevan:qualityBonusPercent", 0f);
            if (string.IsNullOrWhiteSpace(qualityId))
                return MinQualityRefund;

            if (bonusPercent < 0f) bonusPercent = 0f;

            float maxBonusPercent = GetGlobalMaxBonusPercent();
            // GetGlobalMaxBonusPercent returns 0 when every registered quality has a non-positive
            // maximum, so this fallback also prevents a division by zero.
            if (maxBonusPercent <= 0f) maxBonusPercent = 100f;

            float progress = bonusPercent / maxBonusPercent;
            progress = Math.Clamp(progress, 0f, 1f);
            return MinQualityRefund + (progress * (MaxQualityRefund - MinQualityRefund));
        }

        private static float GetGlobalMaxBonusPercent()
        {
            if (ItemQualityService.StaticQualityRegistry == null || ItemQualityService.StaticQualityRegistry.Count == 0)
                return 100f;

            float maxBonus = 0f;
            foreach (var quality in ItemQualityService.StaticQualityRegistry.Values)
            {
                if (quality != null && quality.maxBonusPercent > maxBonus)
                    maxBonus = quality.maxBonusPercent;
            }

            return maxBonus;
        }
    }
}
