/*
 * Runs the bounty shop on the server. BuildShopData flattens the configured categories and items
 * into parallel lists on a board packet, Buy validates and performs one purchase, and
 * EnsureRestock periodically clears a player's purchase counts. Reputation under the pools' reward
 * key is the currency. Per-item purchase counts live in PlayerProgressionSystem under
 * "bountyshop:"-prefixed ids, and an item's id falls back to its item code. Each player's last
 * restock day is stored in the BountyBoardState passed in, which the caller owns.
 */
using ArcanumLib.Num;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>Server-side bounty shop: build packet rows and validate one purchase.</summary>
    public class BountyShopService
    {
        private readonly ICoreServerAPI sapi;
        private readonly BountyConfig config;

        public BountyShopService(ICoreServerAPI sapi, BountyConfig config)
        {
            this.sapi = sapi;
            this.config = config;
        }

        /// <summary>
        /// The shop counts as disabled when the config, its Shop section or its categories are
        /// missing or empty.
        /// </summary>
        public bool IsEnabled => config?.Shop?.Enabled == true && config.Shop.Categories?.Count > 0;

        public void BuildShopData(IServerPlayer player, BountyBoardPagePacket packet)
        {
            if (packet == null || !IsEnabled) return;
            PlayerProgressionSystem progSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            // Reputation is informational in this shop: no requirement is ever checked.
            int currency = 0;
            string currencyKey = config?.Pools?.RewardReputationKey;
            if (progSys != null && !string.IsNullOrWhiteSpace(currencyKey))
                currency = progSys.GetReputation(player.PlayerUID, currencyKey);

            foreach (BountyShopCategory category in config.Shop.Categories)
            {
                if (category == null || string.IsNullOrWhiteSpace(category.Id)) continue;
                // Each kept category adds one entry to each of the four category lists, so index i
                // lines up across them. Items are skipped before any item list is touched, which
                // keeps the item lists aligned too.
                packet.ShopCategoryIds.Add(category.Id);
                packet.ShopCategoryNameKeys.Add(category.NameKey ?? "");
                packet.ShopCategoryRequiredReputation.Add(0);
                packet.ShopCategoryColorHexes.Add(category.ColorHex ?? "");
                if (category.Items == null) continue;

                foreach (BountyShopItemConfig item in category.Items)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.ItemCode)) continue;
                    string itemId = string.IsNullOrWhiteSpace(item.Id) ? item.ItemCode : item.Id;
                    // -1 means unlimited, and it is also sent when the progression system is
                    // missing. Otherwise the count is max(0, MaxPurchases - bought), e.g. 3
                    // allowed and 5 recorded gives 0.
                    int purchasesLeft = -1;
                    if (item.MaxPurchases > 0 && progSys != null)
                    {
                        int count = progSys.GetPurchaseCount(player.PlayerUID, PurchaseKey(itemId));
                        purchasesLeft = Math.Max(0, item.MaxPurchases - count);
                    }

                    packet.ShopItemIds.Add(itemId);
                    packet.ShopItemCategoryIds.Add(category.Id);
                    packet.ShopItemCodes.Add(item.ItemCode);
                    packet.ShopItemNameKeys.Add(item.NameKey ?? "");
                    // Clamped the same way Buy clamps them, so the shown cost and stack size match
                    // what is charged and given.
                    packet.ShopItemCosts.Add(Math.Max(0, item.Cost));
                    packet.ShopItemStackSizes.Add(Math.Max(1, item.StackSize));
                    packet.ShopItemPurchasesLeft.Add(purchasesLeft);
                    packet.ShopItemRequiredReputation.Add(0);
                    packet.ShopItemLockedByReputation.Add(false);
                }
            }
        }

        /// <summary>
        /// Returns null on success or a localisation error key. Checks run in this order: disabled,
        /// blank id, unknown item, missing progression system or currency key, sold out,
        /// insufficient funds, unresolvable code. Nothing is spent until all of them pass.
        /// </summary>
        public string Buy(IServerPlayer player, string itemId)
        {
            if (!IsEnabled) return "brinevan:bounty-error-shop-disabled";
            if (string.IsNullOrWhiteSpace(itemId)) return "brinevan:bounty-error-failed";

            (BountyShopCategory _, BountyShopItemConfig item) = FindItem(itemId);
            if (item == null) return "brinevan:bounty-error-shop-unknown-item";

            string storedId = string.IsNullOrWhiteSpace(item.Id) ? item.ItemCode : item.Id;
            PlayerProgressionSystem progSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progSys == null) return "brinevan:bounty-error-failed";

            string currencyKey = config.Pools?.RewardReputationKey;
            if (string.IsNullOrWhiteSpace(currencyKey)) return "brinevan:bounty-error-failed";
            int currency = progSys.GetReputation(player.PlayerUID, currencyKey);

            if (item.MaxPurchases > 0)
            {
                int count = progSys.GetPurchaseCount(player.PlayerUID, PurchaseKey(storedId));
                if (count >= item.MaxPurchases) return "brinevan:bounty-error-shop-soldout";
            }

            int cost = Math.Max(0, item.Cost);
            // The one balance, the reputation read above: checked here, paid below.
            if (cost > 0 && currency < cost) return "brinevan:bounty-error-shop-insufficient";

            AssetLocation loc = AssetLocation.CreateOrNull(item.ItemCode);
            if (loc == null) return "brinevan:bounty-error-shop-unknown-item";
            Item resolvedItem = sapi.World.GetItem(loc);
            // The item registry is tried before the block registry, so a code that resolves as an
            // item is never looked up as a block.
            Block resolvedBlock = resolvedItem == null ? sapi.World.GetBlock(loc) : null;
            if (resolvedItem == null && resolvedBlock == null) return "brinevan:bounty-error-shop-unknown-item";

            // Spending happens after all validation and before the stack is given.
            if (cost > 0) progSys.ForceSetReputation(player.PlayerUID, currencyKey, currency - cost);

            PlayPurchaseSound(player);

            CollectibleObject baseObject = (CollectibleObject)resolvedItem ?? resolvedBlock;
            ItemStack stack = new(baseObject, Math.Max(1, item.StackSize));
            RewardLog.Bought(player, "Bounty shop", RewardLog.Stack(stack), $"{cost} {currencyKey}");
            // If the give call reports failure, the stack is spawned at the player's position
            // instead. With no player entity, nothing is spawned.
            if (!player.InventoryManager.TryGiveItemstack(stack, true))
                player.Entity?.World?.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            // The purchase is recorded after delivery, whether the stack went to the inventory or
            // was dropped.
            progSys.RecordPurchase(player.PlayerUID, PurchaseKey(storedId));
            return null;
        }

        private (BountyShopCategory category, BountyShopItemConfig item) FindItem(string itemId)
        {
            foreach (BountyShopCategory category in config.Shop.Categories)
            {
                if (category?.Items == null) continue;
                foreach (BountyShopItemConfig item in category.Items)
                {
                    if (item == null) continue;
                    string id = string.IsNullOrWhiteSpace(item.Id) ? item.ItemCode : item.Id;
                    if (string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase))
                        return (category, item);
                }
            }

            return (null, null);
        }

        private void PlayPurchaseSound(IServerPlayer player)
        {
            string sound = config?.Shop?.PurchaseSound;
            if (string.IsNullOrWhiteSpace(sound)) sound = "game:sounds/player/coin1";
            // Sound errors are only logged, because the purchase has already been paid for when
            // this runs.
            try
            {
                sapi?.World?.PlaySoundFor(new AssetLocation(sound), player, 1f, 32f, 0.35f);
            }
            catch (Exception ex)
            {
                VsQuest.QuestLog.Warning("system/errors", "[BountyShop] Failed to play purchase sound {0}: {1}", sound, ex);
            }
        }

        public void EnsureRestock(IServerPlayer player, BountyBoardState state)
        {
            if (player == null || state == null || !IsEnabled) return;
            BountyShopConfig shopConfig = config?.Shop;
            if (shopConfig == null || shopConfig.RestockDays <= 0) return;

            // Example: with RestockDays 7 and a last restock on day 10, day 16.5 returns early
            // because the gap is 6.5, and day 17 resets.
            double now = sapi.World.Calendar.TotalDays;
            if (!state.PlayerShopRestockDays.TryGetValue(player.PlayerUID, out double lastRestock)) lastRestock = 0;
            // A missing or non-positive stored day is backdated by exactly RestockDays, so the
            // first visit always restocks.
            if (lastRestock <= 0) lastRestock = now - shopConfig.RestockDays;
            if (now - lastRestock < shopConfig.RestockDays) return;

            PlayerProgressionSystem progSys = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progSys == null) return;
            foreach (BountyShopCategory category in shopConfig.Categories)
            {
                if (category?.Items == null) continue;
                foreach (BountyShopItemConfig item in category.Items)
                {
                    if (item == null) continue;
                    string itemId = string.IsNullOrWhiteSpace(item.Id) ? item.ItemCode : item.Id;
                    // Counts are reset for every configured item, including unlimited ones.
                    progSys.ResetPurchase(player.PlayerUID, PurchaseKey(itemId));
                }
            }

            // The stamp is the current day, so the next restock falls RestockDays after this
            // visit, not on a fixed schedule.
            state.PlayerShopRestockDays[player.PlayerUID] = now;
            VsQuest.QuestLog.Debug("players/player-rewards", "[BountyShop] Restocked player {0} at world day {1:F2}; next in {2} days",
                player.PlayerName, now, shopConfig.RestockDays);
        }

        /// <summary>
        /// BuildShopData, Buy and EnsureRestock all use this key, which keeps the counts they read,
        /// record and reset in agreement.
        /// </summary>
        private static string PurchaseKey(string itemId) => "bountyshop:" + itemId;
    }
}
