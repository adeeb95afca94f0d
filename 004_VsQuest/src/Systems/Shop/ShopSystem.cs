/*
 * Holds shop definitions merged from every mod's config/shops assets, together with per-player
 * purchase counts that enforce item limits. LoadConfigs must run before GetShop or GetShopIds
 * return anything; it fills a case-insensitive map keyed by shopId. CanPurchase reads the counts
 * that RecordPurchase increments, and both reach them through GetPlayerPurchaseCounts. The counts
 * are kept in this instance's memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Assets;
using VsQuest;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Shop
{
    public class ShopSystem
    {
        private readonly ICoreServerAPI sapi;
        private readonly Dictionary<string, ShopConfig> _shops = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, int>> _playerPurchaseCounts = new(StringComparer.OrdinalIgnoreCase);

        public ShopSystem(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public void LoadConfigs()
        {
            if (sapi == null) return;
            // Cleared first so that a reload drops shops whose assets are gone. If the scan
            // throws, the map keeps only the shops added before the exception.
            _shops.Clear();

            try
            {
                // Shops from all mods are merged by shopId using MergeStrategy.Override. Children
                // with a blank shopId are filtered out, and a child that fails to load is reported
                // through the warning callback.
                var registry = ModAssetRegistry<string, ShopConfig>.FromChildren<ShopConfigWrapper>(
                    sapi,
                    "config/shops",
                    wrapper => wrapper.shops,
                    child => child.Value.shopId,
                    MergeStrategy.Override,
                    StringComparer.OrdinalIgnoreCase,
                    null,
                    child => !string.IsNullOrWhiteSpace(child.Value.shopId),
                    (child, ex) => QuestLog.Warning("system/errors", "[ShopSystem] Failed to load shop from mod '{0}': {1}", child.SourceModId, ex)
                );

                foreach (var kvp in registry.Entries)
                {
                    foreach (var item in kvp.Value.Value.items ?? new List<ShopItemConfig>())
                    {
                        // A casePool that is already set is kept. Otherwise the pool becomes the
                        // distinct union of every rarity tier's items, skipping null tiers. Tiers
                        // [a, b] and [b, c] give the pool [a, b, c].
                        if (item?.caseRarities != null && item.caseRarities.Length > 0 && (item.casePool == null || item.casePool.Length == 0))
                            item.casePool = item.caseRarities.Where(r => r?.items != null).SelectMany(r => r.items).Distinct().ToArray();
                    }
                    _shops[kvp.Key] = kvp.Value.Value;
                    QuestLog.Important("system/loading", "[ShopSystem] Loaded shop '{0}' from {1}", kvp.Key, kvp.Value.Location);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[ShopSystem] Failed to scan shop configs: {0}", ex);
            }
        }

        public ShopConfig GetShop(string shopId)
        {
            if (string.IsNullOrWhiteSpace(shopId)) return null;
            _shops.TryGetValue(shopId, out var config);
            return config;
        }

        public IReadOnlyCollection<string> GetShopIds() => _shops.Keys;

        public bool CanPurchase(IServerPlayer player, ShopConfig shop, ShopItemConfig item, int playerReputation, out string failReason)
        {
            failReason = null;
            // Null inputs fail with failReason left null.
            if (player == null || shop == null || item == null) return false;

            // A requiredReputation of zero or less means there is no requirement. The checks run
            // in this order, so a player failing both gets insufficient_reputation.
            if (item.requiredReputation > 0 && playerReputation < item.requiredReputation)
            {
                failReason = "insufficient_reputation";
                return false;
            }

            // A maxPurchases of zero or less means unlimited. With maxPurchases 3, a recorded
            // count of 3 blocks the purchase, while 2 allows it.
            if (item.maxPurchases > 0)
            {
                var playerCounts = GetPlayerPurchaseCounts(player.PlayerUID, shop.shopId);
                if (playerCounts.TryGetValue(item.itemCode, out var count) && count >= item.maxPurchases)
                {
                    failReason = "max_purchases_reached";
                    return false;
                }
            }

            return true;
        }

        public void RecordPurchase(string playerUid, string shopId, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(shopId) || string.IsNullOrWhiteSpace(itemCode)) return;
            var counts = GetPlayerPurchaseCounts(playerUid, shopId);
            // A missing item leaves current at 0, so the first purchase stores 1.
            counts.TryGetValue(itemCode, out var current);
            counts[itemCode] = current + 1;
        }

        public Dictionary<string, int> GetPlayerPurchaseCounts(string playerUid, string shopId)
        {
            // Counts are grouped per player and shop under one composite key, and the inner map
            // compares item codes case-insensitively.
            var key = $"{playerUid}:{shopId}";
            // The first lookup creates and stores an empty map. The live map is returned, so any
            // writes by the caller change the stored counts.
            if (!_playerPurchaseCounts.TryGetValue(key, out var counts))
            {
                counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                _playerPurchaseCounts[key] = counts;
            }
            return counts;
        }

        public void ResetPlayerPurchases(string playerUid)
        {
            // Keys are matched by the uid plus its colon, which clears the player's counts for
            // every shop. ToList copies the keys first because the dictionary cannot be modified
            // while its keys are being enumerated.
            var keysToRemove = _playerPurchaseCounts.Keys.Where(k => k.StartsWith(playerUid + ":", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var key in keysToRemove) _playerPurchaseCounts.Remove(key);
        }
    }
}
