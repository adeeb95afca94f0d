/*
 * Holds private shop configs in memory under case-insensitive ids, filled by LoadFromAssets from
 * assets under config/privateshop or by Register directly. It also answers whether a player has
 * passed a shop's survey, read from a watched entity attribute. It counts or removes matching
 * items across the player's non-creative inventories. If TakeFromInventory runs short, it hands
 * back the stacks it removed and reports failure.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using ArcanumLib.Assets;
using ArcanumLib.Inventory;

namespace VsQuest.Systems.PrivateShop
{
    public class PrivateShopSystem
    {
        private const string AssetPathPrefix = "config/privateshop";
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// Case-insensitive, so ids that differ only in case refer to the same shop.
        /// </summary>
        private readonly Dictionary<string, PrivateShopConfig> shops = new Dictionary<string, PrivateShopConfig>(StringComparer.OrdinalIgnoreCase);

        public PrivateShopSystem(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public IReadOnlyDictionary<string, PrivateShopConfig> Shops => shops;

        public PrivateShopConfig Get(string id)
        {
            // Blank and unknown ids both yield null.
            if (string.IsNullOrWhiteSpace(id)) return null;
            shops.TryGetValue(id, out var cfg);
            return cfg;
        }

        public void Register(PrivateShopConfig cfg)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.id)) return;
            // Replaces any shop with the same id, so a later registration wins.
            shops[cfg.id] = cfg;
        }

        public void LoadFromAssets()
        {
            if (sapi == null) return;
            try
            {
                // An exception anywhere aborts the rest of the loop; shops registered before it
                // stay, and the count is logged either way.
                foreach (var asset in ModAssetLoader.LoadAll<PrivateShopConfig>(sapi, AssetPathPrefix))
                {
                    if (asset.Value == null) continue;
                    if (string.IsNullOrWhiteSpace(asset.Value.id))
                    {
                        // Configs without an id get domain:filename, e.g.
                        // config/privateshop/smith.json in domain mydomain becomes mydomain:smith.
                        var fileName = System.IO.Path.GetFileNameWithoutExtension(asset.Location.Path);
                        asset.Value.id = asset.Location.Domain + ":" + fileName;
                    }
                    Register(asset.Value);
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors", "[privateshop] Failed to load shop configs: {0}", ex);
            }
            QuestLog.Important("system/loading", "[privateshop] Loaded {0} shop config(s).", shops.Count);
        }

        public bool HasPassedSurvey(PrivateShopConfig cfg, IServerPlayer player)
        {
            if (cfg == null || player?.Entity?.WatchedAttributes == null) return false;
            // No survey attribute configured means every player passes.
            if (string.IsNullOrWhiteSpace(cfg.surveyAttribute)) return true;
            int score = player.Entity.WatchedAttributes.GetInt(cfg.surveyAttribute, 0);
            // The threshold is raised to at least 1, so a threshold of 0 still needs a score of 1;
            // a missing attribute reads as 0 and fails.
            return score >= Math.Max(1, cfg.surveyPassedThreshold);
        }

        public int CountInInventory(IServerPlayer player, string itemCode, Func<ItemStack, bool> predicate = null)
        {
            if (player?.InventoryManager == null || string.IsNullOrWhiteSpace(itemCode)) return 0;
            int count = 0;
            var target = new AssetLocation(itemCode);
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                // Creative inventory is skipped, so its items are never counted.
                if (inv == null || inv.ClassName == "creative") continue;
                try
                {
                    for (int i = 0; i < inv.Count; i++)
                    {
                        var slot = inv[i];
                        var st = slot?.Itemstack;
                        // Matches on the exact collectible code; the optional predicate can narrow
                        // the match further.
                        if (st?.Collectible?.Code == null) continue;
                        if (!st.Collectible.Code.Equals(target)) continue;
                        if (predicate != null && !predicate(st)) continue;
                        count += st.StackSize;
                    }
                }
                catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[PrivateShopSystem]"); }
            }
            // An exception in one inventory is logged and counting moves to the next, so that
            // inventory's remaining slots are left out of the total.
            return count;
        }

        public bool TakeFromInventory(IServerPlayer player, string itemCode, int amount, Func<ItemStack, bool> predicate = null)
        {
            if (player?.InventoryManager == null || string.IsNullOrWhiteSpace(itemCode) || amount <= 0) return false;
            int needed = amount;
            var target = new AssetLocation(itemCode);
            var taken = new List<ItemStack>();

            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (inv == null || inv.ClassName == "creative") continue;
                try
                {
                    // Stops once enough is taken, e.g. needing 10 from stacks of 4 and 8 takes all
                    // 4, then 6 of the 8.
                    for (int i = 0; i < inv.Count && needed > 0; i++)
                    {
                        var slot = inv[i];
                        var st = slot?.Itemstack;
                        if (st?.Collectible?.Code == null) continue;
                        if (!st.Collectible.Code.Equals(target)) continue;
                        if (predicate != null && !predicate(st)) continue;

                        int toTake = Math.Min(needed, st.StackSize);
                        var extracted = slot.TakeOut(toTake);
                        slot.MarkDirty();
                        if (extracted != null) taken.Add(extracted);
                        needed -= toTake;
                    }
                }
                catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[PrivateShopSystem]"); }
                // Skip the remaining inventories once the amount is met.
                if (needed <= 0) break;
            }

            // Short of the amount, every stack already removed goes back through TryGiveOrDrop and
            // the call fails; e.g. needing 10 with only 7 present removes and returns all 7.
            if (needed > 0)
            {
                foreach (var leftover in taken) player.TryGiveOrDrop(leftover);
                return false;
            }
            return true;
        }
    }
}
