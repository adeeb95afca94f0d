/*
 * Runs the server side of the shop and the network channel that links it to the client's shop
 * screen and case-opening reel. When a shop is opened, it collects reputation, currency balances
 * and the lock state of each item from an IShopContextProvider and sends them in one
 * OpenShopMessage. A buy request then has to pass the vendor-distance, reputation, purchase-limit,
 * quest and cooldown gates before payment is taken and the reward is given as a plain item, a
 * bundle, a quality-rolled action item, a case or a rune-currency roll. Case and rune rewards are
 * not given at once. The result is rolled, stored in pendingRewards under a random token, copied
 * into the player's watched attributes, and the client is told to play the reel. The reward is
 * delivered when the client returns the token, when the entry is older than ten minutes, or when
 * the player next joins with stored entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Common;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Inventory;
using ArcanumLib.Network;
using ArcanumLib.Progression;
using ArcanumLib.Randomization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using VsQuest.Achievements;
using VsQuest.Services;
using VsQuest.Systems.Progression;
using VsQuest.Systems.Reputation;

namespace VsQuest.Systems.Shop
{
    /// <summary>
    /// Every server-only method reads sapi and shopSystem, so RegisterServer must run before any of
    /// them. On the client, RegisterClient sets only the channel, and the handlers there just open
    /// the GUIs.
    /// </summary>
    public class ShopNetworkHandler
    {
        /// <summary>
        /// Both RegisterServer and RegisterClient build their TypedNetworkChannel with this name,
        /// so the two sides only connect while the name matches.
        /// </summary>
        public const string ChannelName = "brinevan:shop";

        /// <summary>
        /// Passed as both the horizontal and the vertical range to GetEntitiesAround in
        /// IsShopVendorNearby. A buy is refused unless a matching vendor is inside this box around
        /// the buyer.
        /// </summary>
        private const float ShopBuyMaxDistance = 16f;

        private ICoreServerAPI? sapi;
        private ShopSystem? shopSystem;
        private IShopContextProvider? contextProvider;
        /// <summary>
        /// Rolled rewards that have not been delivered yet, keyed by claim token and compared
        /// case-insensitively. Every add or remove for a player is followed by
        /// PersistPendingRewards for that player, so the copy in the watched attributes matches
        /// this map. Code that changes the map must keep that pairing.
        /// </summary>
        private readonly Dictionary<string, PendingCaseReward> pendingRewards = new Dictionary<string, PendingCaseReward>(StringComparer.OrdinalIgnoreCase);
        
        private TypedNetworkChannel? _channel;
        private EventScope? _events;

        /// <summary>
        /// Holds one undelivered case result. DeliverReward checks the rune fields first, and if
        /// RuneCurrencyId is set with a positive amount, Stack is ignored. Item rewards carry a
        /// Stack and no rune fields.
        /// </summary>
        private class PendingCaseReward
        {
            public string Token = string.Empty;
            public string PlayerUid = string.Empty;
            public ItemStack? Stack;
            /// <summary>
            /// Time taken from World.ElapsedMilliseconds, not wall-clock time.
            /// CleanupExpiredRewards compares it against the same clock to find entries older than
            /// ten minutes.
            /// </summary>
            public long CreatedMs;
            public string? ResultQualityColor;
            public string? ActionItemId;
            /// <summary>
            /// CaseTheme and EventId only pick the chat key and the broadcast kind in
            /// DeliverReward. They are not part of the format PersistPendingRewards writes, so
            /// rewards restored on join carry neither.
            /// </summary>
            public string? CaseTheme;
            public string? EventId;
            public string? RuneCurrencyId;
            public int RuneCurrencyAmount;
            public string? RuneCurrencyNotify;
            public string? RuneCurrencyName;
        }

        /// <summary>
        /// Stores the server API and shop system, opens the channel with server handlers for buy
        /// and claim requests, and subscribes to player leave and join through an EventScope.
        /// Disposing that scope runs each paired removal lambda.
        /// </summary>
        public void RegisterServer(ICoreServerAPI sapi, ShopSystem shopSystem)
        {
            this.sapi = sapi;
            this.shopSystem = shopSystem;

            // Both sides register the same four message types in the same order. The server only
            // handles BuyShopItemMessage and ClaimCaseRewardMessage, and only sends
            // OpenShopMessage and StartCaseOpenAnimationMessage.
            _channel = new TypedNetworkChannel(sapi, ChannelName)
                .AddMessageType<OpenShopMessage>()
                .OnServer<BuyShopItemMessage>(OnBuyRequest)
                .AddMessageType<StartCaseOpenAnimationMessage>()
                .OnServer<ClaimCaseRewardMessage>(OnClaimCaseReward);

            _events = sapi.CreateEventScope()
                .Add(() => sapi.Event.PlayerLeave += OnPlayerLeave, () => sapi.Event.PlayerLeave -= OnPlayerLeave)
                .Add(() => sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying, () => sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying);
        }

        /// <summary>
        /// Only the event subscriptions are released. The channel and any pending rewards stay in
        /// place.
        /// </summary>
        public void Unregister()
        {
            _events?.Dispose();
        }

        /// <summary>
        /// The client handles the two server-to-client messages by opening the shop GUI or the case
        /// reel. The other two types are registered so the client can send them.
        /// </summary>
        public void RegisterClient(ICoreClientAPI capi)
        {
            _channel = new TypedNetworkChannel(capi, ChannelName)
                .On<OpenShopMessage>(msg => ShopGui.ShowFromMessage(msg, capi))
                .AddMessageType<BuyShopItemMessage>()
                .On<StartCaseOpenAnimationMessage>(msg => CaseOpenAnimationGui.Show(msg, capi))
                .AddMessageType<ClaimCaseRewardMessage>();
        }

        /// <summary>
        /// Fallback provider for shops that have no entry of their own in ShopContextRegistry.
        /// ResolveProvider returns it only after the registry lookup fails.
        /// </summary>
        public void SetContextProvider(IShopContextProvider provider)
        {
            contextProvider = provider;
        }

        /// <summary>
        /// The registry entry for the shop id wins. Otherwise the provider set by
        /// SetContextProvider is used, which may still be null. Callers treat a null result as a
        /// reason to abort.
        /// </summary>
        private IShopContextProvider? ResolveProvider(string? shopId)
        {
            return ShopContextRegistry.TryGetProvider(shopId, out var p) ? p : contextProvider;
        }

        /// <summary>
        /// Builds and sends the full shop snapshot for one player. It returns silently if there is
        /// no provider or shop, and sends an in-game error if the shop's seasonal event is not
        /// active. OnBuyRequest also calls it to refresh the screen.
        /// </summary>
        public void SendShopToPlayer(IServerPlayer player, string shopId)
        {
            var p = ResolveProvider(shopId);
            if (sapi == null || player == null || p == null) return;

            var shop = shopSystem?.GetShop(shopId);
            if (shop == null) return;

            // Shops linked to a seasonal event stay closed outside its window. OnBuyRequest
            // repeats this check, so a screen left open cannot buy after the window ends.
            if (!Systems.SeasonalEvents.SeasonalEventCalendar.IsAvailable(shop.eventId))
            {
                player.SendIngameError(
                    "brinevan-event-inactive",
                    Lang.GetL(player.LanguageCode, "brinevan:event-inactive"));
                return;
            }

            string playerUid = player.PlayerUID;

            int reputation = p.GetReputation(playerUid);
            int totalKillCount = p.GetTotalKillCount(playerUid);
            // The four arrays returned here share one index: Keys[i] has balance Amounts[i], name
            // key NameKeys[i] and colour Colors[i]. The shop's own currency is always at index 0.
            var currencyData = BuildCurrencyData(shop, player, p);
            var currencyKeys = currencyData.Keys;
            var currencyAmounts = currencyData.Amounts;
            var currencyNameKeys = currencyData.NameKeys;
            var currencyColors = currencyData.Colors;

            ShopItemData[] items = BuildShopItems(shop, reputation, playerUid, totalKillCount, p);
            List<string> playerStats = p.GetPlayerStats(playerUid) ?? new List<string>();
            List<string> globalRecords = p.GetGlobalRecords() ?? new List<string>();

            // Reads the primary balance back out of the parallel arrays instead of asking the
            // provider again. If the key is missing from the arrays, the balance sent is 0.
            int primaryCurrencyIdx = Array.FindIndex(currencyKeys, k => string.Equals(k, shop.currency, System.StringComparison.OrdinalIgnoreCase));
            int currency = primaryCurrencyIdx >= 0 ? currencyAmounts[primaryCurrencyIdx] : 0;

            // Optional tuple of the next rank's name and the reputation it needs. When there is no
            // next rank, the message carries a null name and 0.
            var nextRank = p.GetNextRankInfo(playerUid);

            // EventEndsAtUnixMs is the end of the current seasonal window as Unix milliseconds, or
            // 0 when the calendar gives no end. Both the primary currency and the full currency
            // list are sent.
            _channel?.SendToPlayer(new OpenShopMessage
            {
                ShopId = shopId,
                Reputation = reputation,
                Currency = currency,
                CurrencyKey = shop.currency,
                CurrencyKeys = currencyKeys,
                CurrencyAmounts = currencyAmounts,
                CurrencyNameKeys = currencyNameKeys,
                CurrencyColors = currencyColors,
                ShopItems = items,
                PlayerStats = playerStats.ToArray(),
                GlobalRecords = globalRecords.ToArray(),
                TotalKillCount = totalKillCount,
                ProgressiveBuffText = p.GetProgressiveBuffText(playerUid) ?? "",
                RankName = p.GetRankName(playerUid),
                NextRankName = nextRank.HasValue ? nextRank.Value.Item1 : null,
                NextRankRequiredReputation = nextRank.HasValue ? nextRank.Value.Item2 : 0,
                EventEndsAtUnixMs = Systems.SeasonalEvents.SeasonalEventCalendar.CurrentWindowEnd(shop.eventId) is { } end
                    ? new DateTimeOffset(end).ToUnixTimeMilliseconds()
                    : 0,
            }, player);
        }

        /// <summary>
        /// Handles one purchase. The checks run in order: inputs, shop, event window, item config,
        /// vendor distance, reputation, purchase limit, quest count and cooldown. Payment is then
        /// taken, currency first and items second, before the reward is granted. A failure after
        /// payment refunds whatever was taken, and success records the purchase and sends a
        /// localized confirmation.
        /// </summary>
        private void OnBuyRequest(IServerPlayer player, BuyShopItemMessage message)
        {
            QuestLog.Debug("players/player-rewards",
                "[ShopNetworkHandler] OnBuyRequest: player='{0}' shopId='{1}' itemCode='{2}'",
                player?.PlayerName, message?.ShopId, message?.ItemCode);

            var p = ResolveProvider(message.ShopId);
            if (sapi == null || player == null || message == null || p == null)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] OnBuyRequest abort: null provider or inputs. shopId='{0}'",
                    message?.ShopId);
                return;
            }

            // An empty item code makes no purchase. It only resends the shop snapshot to the
            // player.
            if (string.IsNullOrWhiteSpace(message.ItemCode))
            {
                SendShopToPlayer(player, message.ShopId);
                return;
            }

            var shop = shopSystem?.GetShop(message.ShopId);
            if (shop == null)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] OnBuyRequest abort: shop not found. shopId='{0}'",
                    message.ShopId);
                return;
            }

            if (!Systems.SeasonalEvents.SeasonalEventCalendar.IsAvailable(shop.eventId))
            {
                player.SendIngameError(
                    "brinevan-event-inactive",
                    Lang.GetL(player.LanguageCode, "brinevan:event-inactive"));
                return;
            }

            string playerUid = player.PlayerUID;
            // Expired case rewards are flushed first, so older entries are delivered before this
            // purchase adds a new one.
            CleanupExpiredRewards();

            // Item codes match case-insensitively, and the first match in the shop's list wins
            // when codes repeat.
            var itemCfg = shop.items?.FirstOrDefault(it => string.Equals(it?.itemCode, message.ItemCode, StringComparison.OrdinalIgnoreCase));
            if (itemCfg == null)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] Unknown item: {0}",
                    message.ItemCode);
                return;
            }

            // The buyer must be within range of a live entity whose quest-giver behaviour names
            // this shop. Otherwise the request is only logged, with no chat message.
            if (!IsShopVendorNearby(player, message.ShopId))
            {
                QuestLog.Warning("players/player-rewards",
                    "[ShopNetworkHandler] Rejected buy by '{0}' in shop '{1}': no vendor for this shop in range.",
                    player.PlayerName, message.ShopId);
                return;
            }

            // Lock and confirmation texts come from the shop's own localization, then the GUI's
            // shared localization, then an empty config.
            var localization = shop.localization ?? ShopGui.Localization ?? new ShopLocalizationConfig();

            int playerReputation = p.GetReputation(playerUid);
            if (playerReputation < itemCfg.requiredReputation)
            {
                QuestLog.Warning("players/player-rewards",
                    "[ShopNetworkHandler] Reputation gate block: player='{0}' shop='{1}' item='{2}' playerRep={3} required={4}",
                    player?.PlayerName, message.ShopId, itemCfg.itemCode, playerReputation, itemCfg.requiredReputation);
                Msg(player, LocalizationUtils.GetSafe(localization.locked));
                return;
            }

            // A purchase limit of 0 or less means unlimited. Reaching the limit ends the request
            // silently, since the GUI already marks the item as purchased.
            if (itemCfg.maxPurchases > 0)
            {
                int purchases = p.GetPurchaseCount(playerUid, itemCfg.itemCode);
                if (purchases >= itemCfg.maxPurchases) return;
            }

            // Cooldowns and quest windows use wall-clock UTC milliseconds, unlike pending rewards,
            // which use world elapsed time.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long lastPurchaseMs = 0L;
            if (itemCfg.weeklyCooldownHours > 0)
            {
                lastPurchaseMs = p.GetLastPurchaseTimestamp(playerUid, itemCfg.itemCode);
            }

            // Completed quests only count from a point in time. That point is the last purchase if
            // there was one, otherwise one cooldown length before now, and 0 (all time) when the
            // item has no cooldown. For example, with a 168-hour cooldown and no prior purchase,
            // the window starts 604,800,000 ms before now.
            if (itemCfg.requiredCompletedQuests > 0)
            {
                long sinceMs = 0L;
                if (itemCfg.weeklyCooldownHours > 0)
                {
                    sinceMs = lastPurchaseMs > 0L
                        ? lastPurchaseMs
                        : nowMs - ((long)itemCfg.weeklyCooldownHours * 60L * 60L * 1000L);
                }

                int completed = p.GetCompletedQuestCountSince(playerUid, itemCfg.requiredCompletedQuestIds, sinceMs);
                if (completed < itemCfg.requiredCompletedQuests)
                {
                    Msg(player, LocalizationUtils.GetSafe(localization.locked));
                    return;
                }
            }

            // A never-bought item has lastPurchaseMs 0, so now is always past 0 plus the cooldown
            // and the check passes.
            if (itemCfg.weeklyCooldownHours > 0)
            {
                if (nowMs < lastPurchaseMs + ((long)itemCfg.weeklyCooldownHours * 60L * 60L * 1000L))
                {
                    Msg(player, LocalizationUtils.GetSafe(localization.locked));
                    return;
                }
            }

            // Items may charge in their own currency, otherwise in the shop's main currency. The
            // refund calls below must use this same key.
            string costCurrency = itemCfg.costCurrency ?? shop.currency;
            bool paidCurrency = false;
            bool paidItem = false;
            List<ItemStack>? paidStacks = null;

            // SpendCurrency does the balance check and the deduction in one step. The balance read
            // just before it is only used in the log line.
            if (itemCfg.cost > 0)
            {
                int currencyBalance = p.GetCurrency(playerUid, costCurrency);
                if (!p.SpendCurrency(playerUid, costCurrency, itemCfg.cost))
                {
                    QuestLog.Warning("players/player-rewards",
                        "[ShopNetworkHandler] Currency spend block: player='{0}' shop='{1}' item='{2}' currency='{3}' available={4} cost={5}",
                        player?.PlayerName, message.ShopId, itemCfg.itemCode, costCurrency, currencyBalance, itemCfg.cost);
                    Msg(player, LocalizationUtils.GetSafe(localization.notEnoughShards));
                    return;
                }
                paidCurrency = true;
            }

            // Item costs are counted across all non-creative inventories first. The taken stacks
            // are kept in paidStacks so a refund can return the exact stacks, attributes included.
            if (!string.IsNullOrWhiteSpace(itemCfg.costItem) && itemCfg.costItemCount > 0)
            {
                int itemBalance = CountItemInInventory(player, itemCfg.costItem);
                if (itemBalance < itemCfg.costItemCount)
                {
                    // Currency was already taken at this point, so each exit from the item-cost
                    // branch hands it back before returning.
                    if (paidCurrency) p.RefundCurrency(playerUid, costCurrency, itemCfg.cost);
                    string itemName = GetItemDisplayName(itemCfg.costItem);
                    Msg(player, $"<font color=\"#CD5C5C\">[Shop]</font> Not enough {itemName} ({itemCfg.costItemCount} required).");
                    return;
                }
                if (!TakeItemFromInventory(player, itemCfg.costItem, itemCfg.costItemCount, out paidStacks))
                {
                    if (paidCurrency) p.RefundCurrency(playerUid, costCurrency, itemCfg.cost);
                    return;
                }
                paidItem = true;
            }

            try
            {
                bool ok;

                // Reward kinds are checked in a fixed order: rune currency, random case tier, a
                // code starting with "case:", bundle, and then a single item. An item that sets
                // several of these only follows the first match.
                if (itemCfg.runeCurrency != null)
                {
                    ok = ProcessRuneCurrencyReward(player, itemCfg, shop, p);
                }
                else if (itemCfg.randomCaseTiers != null && itemCfg.randomCaseTiers.Length > 0)
                {
                    ok = ProcessRandomCasePurchase(player, itemCfg, shop, p);
                }
                else if (itemCfg.itemCode.StartsWith("case:", StringComparison.OrdinalIgnoreCase))
                {
                    ok = ProcessCasePurchase(player, itemCfg, shop, p);
                }
                else if (itemCfg.bundleItems != null && itemCfg.bundleItems.Length > 0)
                {
                    // A bundle is all-or-nothing. Every code must resolve to an item or a block
                    // before anything is given, so one bad code refunds the whole purchase.
                    ok = itemCfg.bundleItems
                        .All(code => sapi.World.GetItem(new AssetLocation(code)) != null ||
                                     sapi.World.GetBlock(new AssetLocation(code)) != null);
                    if (ok)
                    {
                        foreach (var bundleCode in itemCfg.bundleItems)
                            GivePlainItem(player, bundleCode);
                    }
                }
                else
                {
                    ok = GiveFixedQualityItem(player, itemCfg);
                }

                // Any false result refunds both payments and points the player at the server log.
                // The purchase is not recorded, so limits and cooldowns are not used up.
                if (!ok)
                {
                    QuestLog.Warning("players/player-rewards",
                        "[ShopNetworkHandler] Purchase processing failed for player='{0}' shop='{1}' item='{2}' runeCurrency='{3}'",
                        player.PlayerName, message.ShopId, itemCfg.itemCode, itemCfg.runeCurrency?.runeId ?? "none");
                    if (paidCurrency) p.RefundCurrency(playerUid, costCurrency, itemCfg.cost);
                    if (paidItem) RefundItems(player, paidStacks, itemCfg.costItem, itemCfg.costItemCount);
                    Msg(player, "<font color=\"#CD5C5C\">[Shop]</font> Purchase failed for " + itemCfg.itemCode + ". Check server log.");
                    return;
                }

                // Recording after success is what moves the purchase count and cooldown timestamp.
                // For cases this happens when the roll is stored, not when the reward is claimed.
                p.RecordPurchase(playerUid, itemCfg.itemCode);

                var paidParts = new List<string>();
                if (paidCurrency) paidParts.Add($"{itemCfg.cost} {costCurrency}");
                if (paidItem) paidParts.Add($"{itemCfg.costItemCount} {itemCfg.costItem}");
                // The payment description joins both parts, for example "100 shards + 2
                // game:gear-rusty", or says "free" when nothing was paid.
                RewardLog.Bought(player, "Shop", itemCfg.itemCode, paidParts.Count > 0 ? string.Join(" + ", paidParts) : "free", $"shop {message.ShopId}");

                // An item-level sound overrides the shop-level one, and nothing plays when both
                // are blank.
                string? purchaseSound = !string.IsNullOrWhiteSpace(itemCfg.purchaseSound)
                    ? itemCfg.purchaseSound
                    : shop.purchaseSound;
                if (!string.IsNullOrWhiteSpace(purchaseSound))
                {
                    sapi.World.PlaySoundFor(new AssetLocation(purchaseSound), player, 1f, 32f, 0.35f);
                }

                // The display name tries displayName first. If it looks like a language key it is
                // translated through the nested table, then the flat table, then used raw. nameKey
                // is tried next in the same way, and the raw item code is the last resort.
                string lang = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
                string itemDisplay = !string.IsNullOrWhiteSpace(itemCfg.displayName)
                    ? LocalizationUtils.LooksLikeLangKey(itemCfg.displayName)
                        ? LocalizationUtils.GetFromNested(itemCfg.displayName, lang) ?? LocalizationUtils.GetL(lang, itemCfg.displayName) ?? itemCfg.displayName
                        : itemCfg.displayName
                    : !string.IsNullOrWhiteSpace(itemCfg.nameKey)
                        ? LocalizationUtils.GetFromNested(itemCfg.nameKey, lang) ?? LocalizationUtils.GetL(lang, itemCfg.nameKey) ?? itemCfg.nameKey
                        : itemCfg.itemCode;

                // When an item cost was paid, the confirmation names that item and count.
                // Otherwise it shows the currency amount without the currency name.
                string costDisplay = paidItem
                    ? $"{itemCfg.costItemCount} {GetItemDisplayName(itemCfg.costItem)}"
                    : $"{itemCfg.cost}";

                // The purchased text is a format string where {0} is the item name and {1} is the
                // cost string.
                string boughtMsg = LocalizationUtils.GetFromNested(localization.purchased, lang) ?? LocalizationUtils.GetL(lang, localization.purchased) ?? localization.purchased;
                string msg = string.Format(boughtMsg, itemDisplay, costDisplay);
                Msg(player, msg);
            }
            catch (System.Exception ex)
            {
                // An exception anywhere in granting or messaging refunds both payments. No
                // confirmation is sent, and the purchase may or may not have been recorded,
                // depending on where the exception was thrown.
                QuestLog.Warning("players/player-rewards",
                    "[ShopNetworkHandler] Purchase failed: {0}", ex);
                if (paidCurrency) p.RefundCurrency(playerUid, costCurrency, itemCfg.cost);
                if (paidItem) RefundItems(player, paidStacks, itemCfg.costItem, itemCfg.costItemCount);
            }
        }

        /// <summary>
        /// Weighted pick that skips null entries, entries with weight 0 or less, and entries
        /// without items, in both passes so the two loops agree. For weights 70, 25 and 5 the total
        /// is 100. A roll of 80 leaves 10 after the first entry and -15 after the second, so the
        /// second entry is returned. It returns null when no entry qualifies.
        /// </summary>
        public static ShopCaseRarity? PickRarity(ShopCaseRarity[] rarities, Random rand)
        {
            int total = 0;
            foreach (var r in rarities) if (r != null && r.weight > 0 && r.items != null && r.items.Length > 0) total += r.weight;
            if (total <= 0) return null;
            int roll = rand.Next(total);
            foreach (var r in rarities)
            {
                if (r == null || r.weight <= 0 || r.items == null || r.items.Length == 0) continue;
                roll -= r.weight;
                if (roll < 0) return r;
            }
            return null;
        }

        /// <summary>
        /// Codes registered as action items are built on their base collectible with the registry
        /// attributes applied, then given a quality before being handed over. Any other code falls
        /// through to GivePlainItem.
        /// </summary>
        private bool GiveFixedQualityItem(IServerPlayer player, ShopItemConfig itemCfg)
        {
            var itemSystem = sapi!.ModLoader.GetModSystem<ItemSystem>(true);
            if (itemSystem != null && itemSystem.ActionItemRegistry.TryGetValue(itemCfg.itemCode, out var entry))
            {
                if (!ItemAttributeUtils.TryResolveCollectible(sapi, entry.itemCode, out var baseItem))
                {
                    QuestLog.Warning("system/errors",
                        "[ShopNetworkHandler] Base item not found for actionitem: {0}",
                        entry.itemCode);
                    return false;
                }

                var stack = new ItemStack(baseItem, 1);
                ItemAttributeUtils.ApplyActionItemAttributes(stack, entry);

                // A positive fixedQuality forces that quality tier. Otherwise the quality service
                // rolls one for this player.
                if (itemCfg.fixedQuality > 0)
                {
                    itemSystem.QualityService?.TryApplyFixedQuality(stack, entry, itemCfg.fixedQuality);
                }
                else
                {
                    itemSystem.QualityService?.TryApplyQuality(stack, entry, player);
                }

                // TryGiveOrDrop puts the stack in the inventory or drops it at the player, so a
                // full inventory does not fail the purchase.
                player.TryGiveOrDrop(stack);
                FireCollectEvent(player, stack, itemCfg.itemCode);
                return true;
            }

            return GivePlainItem(player, itemCfg.itemCode);
        }

        /// <summary>
        /// Looks the code up as an item first and then as a block, and gives a single unit. It
        /// returns false only when neither exists, which makes the caller refund.
        /// </summary>
        private bool GivePlainItem(IServerPlayer player, string itemCode)
        {
            var item = sapi!.World.GetItem(new AssetLocation(itemCode));
            if (item != null)
            {
                var stack = new ItemStack(item, 1);
                player.TryGiveOrDrop(stack);
                FireCollectEvent(player, stack);
                return true;
            }

            var block = sapi.World.GetBlock(new AssetLocation(itemCode));
            if (block != null)
            {
                var stack = new ItemStack(block, 1);
                player.TryGiveOrDrop(stack);
                FireCollectEvent(player, stack);
                return true;
            }

            QuestLog.Warning("system/errors",
                "[ShopNetworkHandler] Item/Block not found: {0}", itemCode);
            return false;
        }

        /// <summary>
        /// Adds up stack sizes of every slot whose collectible code equals the code, across all
        /// inventories except the creative one. An exception in one inventory is swallowed and that
        /// inventory's partial count is kept.
        /// </summary>
        private int CountItemInInventory(IServerPlayer player, string itemCode)
        {
            if (player == null || player.InventoryManager == null || string.IsNullOrWhiteSpace(itemCode)) return 0;
            int total = 0;
            var code = new AssetLocation(itemCode);
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (inv == null || inv.ClassName == "creative") continue;
                try
                {
                    for (int i = 0; i < inv.Count; i++)
                    {
                        var slot = inv[i];
                        var stack = slot?.Itemstack;
                        if (stack?.Collectible?.Code != null && stack.Collectible.Code.Equals(code))
                            total += stack.StackSize;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "system/errors", "[ShopNetworkHandler] CountItemInInventory");
                }
            }
            return total;
        }

        /// <summary>
        /// Removes exactly amount units by walking inventories and slots in order. Each removed
        /// stack is collected in taken so it can be refunded.
        /// </summary>
        private bool TakeItemFromInventory(IServerPlayer player, string itemCode, int amount, out List<ItemStack> taken)
        {
            taken = new List<ItemStack>();
            if (player == null || player.InventoryManager == null || string.IsNullOrWhiteSpace(itemCode) || amount <= 0) return false;

            int remaining = amount;
            var code = new AssetLocation(itemCode);
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (inv == null || inv.ClassName == "creative") continue;
                try
                {
                    for (int i = 0; i < inv.Count && remaining > 0; i++)
                    {
                        var slot = inv[i];
                        var stack = slot?.Itemstack;
                        if (stack?.Collectible?.Code == null || !stack.Collectible.Code.Equals(code)) continue;

                        // Takes up to what is still owed from this slot. For example, owing 5 with
                        // slots of 3 and 4 takes 3 and then 2.
                        int take = Math.Min(remaining, stack.StackSize);
                        var removed = slot.TakeOut(take);
                        slot.MarkDirty();
                        if (removed != null)
                        {
                            taken.Add(removed);
                        }
                        remaining -= take;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "system/errors", "[ShopNetworkHandler] TakeItemFromInventory");
                }

                if (remaining <= 0) break;
            }

            // If the inventories held too little, everything already taken is given back or
            // dropped, and the method reports failure with an empty list.
            if (remaining != 0)
            {
                foreach (var its in taken)
                {
                    player.TryGiveOrDrop(its);
                }
                taken.Clear();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefers to return the exact stacks that were taken. Without them it rebuilds a single
        /// stack of the item code and count, which only works for item codes, not blocks.
        /// </summary>
        private void RefundItems(IServerPlayer player, List<ItemStack>? paidStacks, string? itemCode, int amount)
        {
            if (player == null) return;
            if (paidStacks != null && paidStacks.Count > 0)
            {
                foreach (var s in paidStacks) player.TryGiveOrDrop(s);
                paidStacks.Clear();
                return;
            }

            if (string.IsNullOrWhiteSpace(itemCode) || amount <= 0) return;

            var item = sapi?.World.GetItem(new AssetLocation(itemCode));
            if (item == null) return;
            var stack = new ItemStack(item, amount);
            player.TryGiveOrDrop(stack);
        }

        /// <summary>
        /// Item names come from GetHeldItemName. Block names come from GetPlacedBlockName at a
        /// fixed origin position. The code itself is the fallback.
        /// </summary>
        private string GetItemDisplayName(string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) return itemCode;
            var item = sapi?.World.GetItem(new AssetLocation(itemCode));
            if (item != null) return item.GetHeldItemName(new ItemStack(item));

            var block = sapi?.World.GetBlock(new AssetLocation(itemCode));
            return block?.GetPlacedBlockName(sapi.World, new BlockPos(0, 0, 0)) ?? itemCode;
        }

        /// <summary>
        /// Rolls one case result and stores it as a pending reward without giving it yet. Action
        /// items get pity, per-tier quality weights and case progression applied, while plain items
        /// get a quantity. The method then sends the reel animation with a claim token. It returns
        /// false, so the caller refunds, when the pool is empty, the item system is missing, or the
        /// result cannot be resolved.
        /// </summary>
        private bool ProcessCasePurchase(IServerPlayer player, ShopItemConfig itemCfg, ShopConfig? shop, IShopContextProvider? provider = null)
        {
            if (itemCfg.casePool == null || itemCfg.casePool.Length == 0)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] Case '{0}' has empty pool", itemCfg.itemCode);
                return false;
            }

            provider = provider ?? contextProvider;

            // The first pick is uniform over casePool. It stands only when the item has no rarity
            // table or the rarity roll gives nothing.
            string resultItemId = itemCfg.casePool[sapi!.World.Rand.Next(itemCfg.casePool.Length)];
            string? rarityColor = null;
            int resultQuantity = 1;

            // With a rarity table, the weighted rarity decides the result and its colour and
            // quantity, and the casePool pick is replaced.
            if (itemCfg.caseRarities != null && itemCfg.caseRarities.Length > 0)
            {
                var rarity = PickRarity(itemCfg.caseRarities, sapi.World.Rand);
                if (rarity?.items != null && rarity.items.Length > 0)
                {
                    resultItemId = rarity.items[sapi.World.Rand.Next(rarity.items.Length)];
                    rarityColor = rarity.color;
                    // The quantity bounds are forced to at least 1 and max to at least min. With
                    // min 2 and max 5 the roll is 2 plus Next(4), giving 2 to 5. With both set to
                    // 0 it is always 1. Only plain results use this count, and action items stay
                    // at 1.
                    int min = Math.Max(1, rarity.minQuantity);
                    int max = Math.Max(min, rarity.maxQuantity);
                    resultQuantity = min + sapi.World.Rand.Next(max - min + 1);
                }
            }

            var itemSystem = sapi.ModLoader.GetModSystem<ItemSystem>(true);
            if (itemSystem == null) return false;

            ItemStack? resultStack = null;
            string resultName = "";
            string resultQuality = "";
            string resultColor = "#9CA3AF";

            if (itemSystem.ActionItemRegistry.TryGetValue(resultItemId, out var entry))
            {
                if (!ItemAttributeUtils.TryResolveCollectible(sapi, entry.itemCode, out var baseItem))
                {
                    QuestLog.Warning("system/errors",
                        "[ShopNetworkHandler] Base item not found for actionitem: {0}",
                        entry.itemCode);
                    return false;
                }

                resultStack = new ItemStack(baseItem, 1);
                ItemAttributeUtils.ApplyActionItemAttributes(resultStack, entry);

                // The pity provider may guarantee a minimum quality tier for this player and case
                // tier. Definitions are registered first so the lookup has rules to read.
                int guaranteeQuality = 0;
                var pity = provider?.GetPityProvider();
                EnsureShopPityDefinitions(shop, pity);
                if (pity != null)
                {
                    string pityDefId = GetPityDefinitionId(shop, itemCfg.caseTier);
                    guaranteeQuality = pity.GetGuaranteedQuality(player!.PlayerUID, pityDefId);
                }

                var qualityService = itemSystem.QualityService;
                int[]? qualityWeights = null;
                // Quality weights and the progression config are looked up per case tier in the
                // shop's case settings. A missing tier leaves them null and falls through to the
                // later branches.
                shop?.cases?.qualityWeights?.TryGetValue(itemCfg.caseTier, out qualityWeights);

                CaseProgressionTierConfig? progTier = null;
                shop?.cases?.progression?.TryGetValue(itemCfg.caseTier, out progTier);
                var caseProgression = provider?.GetCaseProgressionSystem();
                var qualityIdsConfig = shop?.cases?.qualityIds;
                // The number of quality tiers comes from the shop's qualityIds when present,
                // otherwise from ItemQualityService.TrialQualityIds. The weights need at least
                // that many entries to be used.
                int qualityCount = qualityIdsConfig != null && qualityIdsConfig.Length > 0
                    ? qualityIdsConfig.Length
                    : ItemQualityService.TrialQualityIds.Length;

                int qualityTier = 0;
                // Case progression may raise the chances from the configured weights. Without a
                // progression system, the raw weights are passed as floats instead. The quality
                // service receives the guarantee and reports the tier it rolled.
                if (qualityWeights != null && qualityWeights.Length >= qualityCount)
                {
                    var effective = caseProgression?.GetEffectiveChances(
                        player!.PlayerUID, shop!.shopId, itemCfg.caseTier,
                        qualityWeights.Take(qualityCount).ToArray(), progTier)
                            ?? qualityWeights.Select(w => (float)w).ToArray();

                    qualityService?.TryApplyQualityWithWeights(
                        resultStack, entry, effective,
                        sapi.World.Rand, guaranteeQuality,
                        qualityIdsConfig, out qualityTier);
                }
                else if (guaranteeQuality > 0)
                {
                    qualityService?.TryApplyFixedQuality(resultStack, entry, guaranteeQuality);
                }
                else
                {
                    qualityService?.TryApplyQuality(resultStack, entry, player);
                }

                // For case tier 4 with this exact result id, a rolled quality below tier 3 is
                // cleared and replaced with fixed tier 3.
                if (itemCfg.caseTier == 4 && resultItemId == "melnevio:trial-abyss-mask"
                    && QualityTierOf(resultStack, qualityIdsConfig) < 3)
                {
                    resultStack.Attributes.RemoveAttribute("brinevan:qualityId");
                    qualityService?.TryApplyFixedQuality(resultStack, entry, 3);
                }

                resultQuality = resultStack.Attributes?.GetString("brinevan:qualityName", "") ?? "";
                int actualTier = QualityTierOf(resultStack, qualityIdsConfig);
                // The tier recorded for pity comes from the stack's quality id. If the id is
                // missing or unknown, the rolled tier is used, and then 1.
                if (actualTier < 1) actualTier = qualityTier > 0 ? qualityTier : 1;

                if (pity != null)
                {
                    string pityDefId = GetPityDefinitionId(shop, itemCfg.caseTier);
                    pity.RecordOpen(player!.PlayerUID, pityDefId, actualTier);
                }

                // Each open counts toward case progression for this shop and tier, which is the
                // count BuildShopItems later shows as CaseOpens.
                caseProgression?.RecordOpen(player!.PlayerUID, shop!.shopId, itemCfg.caseTier);

                resultColor = resultStack.Attributes?.GetString("brinevan:qualityColor", "#9CA3AF") ?? "#9CA3AF";
                resultName = entry.itemCode ?? "";
            }
            else
            {
                // Plain results are capped at the collectible's max stack size, which is itself
                // treated as at least 1. For example, a quantity roll of 80 on an item that stacks
                // to 64 gives 64.
                var item = sapi.World.GetItem(new AssetLocation(resultItemId));
                if (item != null)
                    resultStack = new ItemStack(item, Math.Min(resultQuantity, Math.Max(1, item.MaxStackSize)));
                else
                {
                    var block = sapi.World.GetBlock(new AssetLocation(resultItemId));
                    if (block != null)
                        resultStack = new ItemStack(block, Math.Min(resultQuantity, Math.Max(1, block.MaxStackSize)));
                }

                if (resultStack == null)
                {
                    QuestLog.Warning("system/errors",
                        "[ShopNetworkHandler] Case pool item not found: {0}", resultItemId);
                    return false;
                }

                resultName = resultItemId;
            }

            // A rarity colour takes priority over the quality colour for the reel and the chat
            // broadcast.
            if (!string.IsNullOrWhiteSpace(rarityColor)) resultColor = rarityColor;

            // The case-open currency is added right away, before the reward is claimed, so it is
            // kept even if the claim never arrives.
            if (!string.IsNullOrWhiteSpace(itemCfg.caseOpenCurrency) && itemCfg.caseOpenCurrencyAmount > 0)
            {
                var rep = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
                rep?.AddCurrency(player.PlayerUID, itemCfg.caseOpenCurrency, itemCfg.caseOpenCurrencyAmount);
            }

            // The token is a 32-character hex GUID that the client must echo back in
            // ClaimCaseRewardMessage. The stored entry is persisted right away so a disconnect
            // does not lose it.
            string token = Guid.NewGuid().ToString("N");
            pendingRewards[token] = new PendingCaseReward
            {
                Token = token,
                PlayerUid = player.PlayerUID,
                Stack = resultStack,
                CreatedMs = sapi.World.ElapsedMilliseconds,
                ResultQualityColor = resultColor,
                ActionItemId = resultItemId,
                CaseTheme = shop?.caseTheme,
                EventId = shop?.eventId
            };
            PersistPendingRewards(player);

            // The reel lists are parallel, with the same index for id, name and code. Action items
            // show their base item code, and plain entries use their own id as the code.
            var displayNames = new List<string>();
            var poolItemIds = new List<string>();
            var poolItemCodes = new List<string>();
            foreach (var it in itemCfg.casePool)
            {
                if (itemSystem.ActionItemRegistry.TryGetValue(it, out var poolEntry))
                {
                    displayNames.Add(it);
                    poolItemIds.Add(it);
                    poolItemCodes.Add(poolEntry.itemCode ?? "");
                }
                else
                {
                    displayNames.Add(it);
                    poolItemIds.Add(it);
                    poolItemCodes.Add(it); // plain item — code is the id
                }
            }

            // Extra reel codes and currency codes are added only when they are not already among
            // the pool codes, so the reel does not show duplicates.
            foreach (var rep in itemCfg.reelExtraCodes ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(rep) || poolItemCodes.Contains(rep)) continue;
                displayNames.Add(rep);
                poolItemIds.Add(rep);
                poolItemCodes.Add(rep);
            }

            foreach (var cur in itemCfg.reelCurrencyCodes ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(cur) || poolItemCodes.Contains(cur)) continue;
                displayNames.Add(cur);
                poolItemIds.Add(cur);
                poolItemCodes.Add(cur);
            }

            // ResultItemName carries the raw result id, not a translated name. The client resolves
            // names from the codes.
            _channel?.SendToPlayer(new StartCaseOpenAnimationMessage
            {
                PoolItemIds = poolItemIds.ToArray(),
                PoolItemNames = displayNames.ToArray(),
                PoolItemCodes = poolItemCodes.ToArray(),
                ResultItemId = resultItemId,
                ResultItemName = resultItemId,
                ResultItemCode = resultName,
                ResultQualityName = resultQuality,
                ResultQualityColor = resultColor,
                ClaimToken = token,
                CaseTier = itemCfg.caseTier,
                CaseOpenSound = itemCfg.caseOpenSound,
                CaseTickSound = itemCfg.caseTickSound,
                CaseResultSound = itemCfg.caseResultSound,
                CaseTheme = ResolveCaseTheme(itemCfg, shop),
                CaseDuration = ResolveCaseDuration(itemCfg, shop),
                ResultItemQuantity = resultStack?.StackSize ?? 1,
                CurrencyCodes = itemCfg.reelCurrencyCodes
            }, player);

            return true;
        }

        /// <summary>
        /// Picks one tier by weight, takes its pool or borrows the pool of the first shop item with
        /// the same case tier, and opens it as a case through ProcessCasePurchase.
        /// </summary>
        private bool ProcessRandomCasePurchase(IServerPlayer player, ShopItemConfig itemCfg, ShopConfig shop, IShopContextProvider? provider = null)
        {
            if (itemCfg.randomCaseTiers == null || itemCfg.randomCaseTiers.Length == 0) return false;

            RandomCaseTier? picked = WeightedRandom.PickOrDefault(
                itemCfg.randomCaseTiers,
                static t => t != null ? t.weight : 0,
                sapi!.World.Rand);
            if (picked == null) return false;

            var pool = picked.casePool;
            if (pool == null || pool.Length == 0)
            {
                var tierCfg = shop?.items?.FirstOrDefault(it => it.caseTier == picked.caseTier && it.casePool != null && it.casePool.Length > 0);
                pool = tierCfg?.casePool;
            }

            if (pool == null || pool.Length == 0)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] Random case tier {0} has no pool", picked.caseTier);
                return false;
            }

            // Only the listed fields are copied to the tier item. Rarities, reel extras, case-open
            // currency and bonus drops are left out, so the tier opens as a plain uniform pool.
            // When this item has no open sound, the first shop item of the picked tier supplies
            // one.
            var tierItem = new ShopItemConfig
            {
                itemCode = itemCfg.itemCode,
                nameKey = itemCfg.nameKey,
                displayName = itemCfg.displayName,
                cost = itemCfg.cost,
                costCurrency = itemCfg.costCurrency,
                requiredReputation = itemCfg.requiredReputation,
                maxPurchases = itemCfg.maxPurchases,
                caseTier = picked.caseTier,
                casePool = pool,
                caseOpenSound = itemCfg.caseOpenSound
                    ?? shop?.items?.FirstOrDefault(it => it.caseTier == picked.caseTier)?.caseOpenSound,
                caseTickSound = itemCfg.caseTickSound,
                caseResultSound = itemCfg.caseResultSound,
                customIconKey = itemCfg.customIconKey,
                caseTheme = itemCfg.caseTheme,
                caseDuration = itemCfg.caseDuration
            };

            return ProcessCasePurchase(player, tierItem, shop, provider);
        }

        /// <summary>
        /// Delivers a stored case result when the client returns its token after the reel. Unknown
        /// or expired tokens and tokens owned by another player are logged and ignored.
        /// </summary>
        private void OnClaimCaseReward(IServerPlayer player, ClaimCaseRewardMessage message)
        {
            if (sapi == null || player == null || message == null) return;
            CleanupExpiredRewards();

            if (!pendingRewards.TryGetValue(message.ClaimToken, out var reward) || reward == null)
            {
                QuestLog.Warning("players/player-rewards",
                    "[ShopNetworkHandler] Invalid or expired claim token: {0}", message.ClaimToken);
                return;
            }

            if (!string.Equals(reward.PlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
            {
                QuestLog.Warning("players/player-rewards", "[ShopNetworkHandler] Claim token player mismatch.");
                return;
            }

            // Delivery happens before removal and persistence. The owner's persisted copy is then
            // rewritten without this token, so a later join does not deliver it again.
            DeliverReward(player, reward);
            pendingRewards.Remove(message.ClaimToken);
            PersistPendingRewards(player);
        }

        /// <summary>
        /// Rune rewards add currency and send a localized notice. Item rewards are placed in the
        /// inventory or dropped, fire the collect event and are announced to everyone in chat, each
        /// viewer in their own language.
        /// </summary>
        private void DeliverReward(IServerPlayer player, PendingCaseReward reward)
        {
            if (!string.IsNullOrWhiteSpace(reward.RuneCurrencyId) && reward.RuneCurrencyAmount > 0)
            {
                var runeSys = sapi!.ModLoader.GetModSystem<RuneSystem>(true);
                if (runeSys != null && runeSys.AddRuneCurrency(player, reward.RuneCurrencyId, reward.RuneCurrencyAmount))
                {
                    RewardLog.Received(player, "Case", $"{reward.RuneCurrencyAmount} rune currency {reward.RuneCurrencyId}");
                    string lang = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
                    // The reward's own notice key is used, or a default key. If neither
                    // translates, a plain English line with the amount and currency name is used.
                    string notifyKey = !string.IsNullOrWhiteSpace(reward.RuneCurrencyNotify)
                        ? reward.RuneCurrencyNotify
                        : "melnevio:duat-rune-currency-reward";
                    string msg = LocalizationUtils.GetFromNested(notifyKey, lang)
                        ?? LocalizationUtils.GetL(lang, notifyKey)
                        ?? $"Received {reward.RuneCurrencyAmount} {reward.RuneCurrencyName}.";
                    Msg(player, msg);
                }
                return;
            }

            if (reward.Stack != null)
            {
                // Clones are given or dropped, so reward.Stack stays intact for the collect event,
                // logging and name lookups below.
                if (!player.InventoryManager.TryGiveItemstack(reward.Stack.Clone(), false))
                {
                    sapi!.World.SpawnItemEntity(reward.Stack.Clone(), player.Entity.Pos.XYZ);
                }

                FireCollectEvent(player, reward.Stack, reward.ActionItemId);
                RewardLog.Received(player, "Case", RewardLog.Stack(reward.Stack, reward.ActionItemId));

                string? nameKey = reward.Stack.Attributes?.GetString("brinevan:questName");
                string qualityNameKey = reward.Stack.Attributes?.GetString("brinevan:qualityName") ?? "";
                string playerName = ArcanumLib.Common.ChatFormatUtil.Font(player.PlayerName, "#ffd75e");
                string itemColor = reward.ResultQualityColor ?? "#77ddff";

                // Builds the localized name for any language. A quest name key is used when set.
                // Otherwise a key is built from domain, class and path, for example
                // "game:item-ingot-iron". A result that is null or still contains a colon counts
                // as untranslated and falls back to the stack's own name. A quality name, if
                // present, is appended in upper case inside brackets.
                string RewardName(string langCode)
                {
                    var stack = reward.Stack!;
                    string name;
                    if (string.IsNullOrWhiteSpace(nameKey))
                    {
                        var code = stack.Collectible.Code;
                        string vanillaName = LocalizationUtils.GetL(langCode,
                            code.Domain + ":" + stack.Class.ToString().ToLowerInvariant() + "-" + code.Path);
                        name = vanillaName == null || vanillaName.Contains(':')
                            ? stack.GetName() ?? reward.ActionItemId ?? "???"
                            : vanillaName;
                    }
                    else
                    {
                        name = LocalizationUtils.GetFromNested(nameKey, langCode) ?? LocalizationUtils.GetL(langCode, nameKey) ?? nameKey;
                    }

                    if (string.IsNullOrWhiteSpace(qualityNameKey)) return name;
                    string qualityName = LocalizationUtils.GetFromNested(qualityNameKey, langCode)
                        ?? LocalizationUtils.GetL(langCode, qualityNameKey)
                        ?? qualityNameKey;
                    return name + " [" + qualityName.ToUpperInvariant() + "]";
                }

                // A themed variant such as "<key>-void" is used only when that key has a real
                // translation. Otherwise the base key is kept.
                string CaseChatKey(string baseKey, string langCode)
                {
                    if (string.IsNullOrWhiteSpace(reward.CaseTheme)) return baseKey;
                    string themedKey = baseKey + "-" + reward.CaseTheme.ToLowerInvariant();
                    string themed = LocalizationUtils.GetL(langCode, themedKey);
                    return !string.IsNullOrWhiteSpace(themed) && !string.Equals(themed, themedKey, StringComparison.OrdinalIgnoreCase)
                        ? themedKey
                        : baseKey;
                }

                // The plain name for the relay message uses the server locale, while the relay
                // template itself is read from the "ru" table. If that template is missing, the
                // text is just "player: item".
                string itemPlain = RewardName(Lang.CurrentLocale ?? "en");
                string key = CaseChatKey("brinevan:discord-case-reward", "ru");
                string msg = LocalizationUtils.GetL("ru", key);
                if (string.IsNullOrWhiteSpace(msg) || string.Equals(msg, key, StringComparison.OrdinalIgnoreCase))
                    msg = player.PlayerName + ": " + itemPlain;
                else
                    msg = msg.Replace("{0}", player.PlayerName).Replace("{1}", itemPlain);
                // Anything between angle brackets is removed, so the relay text carries no font
                // tags.
                msg = System.Text.RegularExpressions.Regex.Replace(msg, @"<[^>]+>", string.Empty);

                // The callback runs once per viewer and builds that viewer's line with the
                // coloured item name and the highlighted player name. Rewards tied to an event are
                // sent as SeasonalEvent broadcasts, and all others as Case broadcasts.
                GlobalChatBroadcastUtil.BroadcastGeneralChatWithDiscord(sapi, sp =>
                {
                    // Each viewer gets the name in THEIR language.
                    string itemDisplay = ArcanumLib.Common.ChatFormatUtil.Font(RewardName(sp.LanguageCode), itemColor);

                    string chatKey = CaseChatKey("brinevan:chat-case-reward", sp.LanguageCode);
                    string fullMessage = LocalizationUtils.GetL(sp.LanguageCode, chatKey);
                    if (string.IsNullOrWhiteSpace(fullMessage) || string.Equals(fullMessage, chatKey, StringComparison.OrdinalIgnoreCase))
                        return ArcanumLib.Common.ChatFormatUtil.PrefixAlert(playerName + ": " + itemDisplay);

                    return ArcanumLib.Common.ChatFormatUtil.PrefixAlert(
                        fullMessage.Replace("{0}", playerName).Replace("{1}", itemDisplay));
                }, msg, EnumChatType.Notification,
                    string.IsNullOrWhiteSpace(reward.EventId)
                        ? DiscordBroadcastKind.Case
                        : DiscordBroadcastKind.SeasonalEvent,
                    new ChatNotifyScope("casereward").With(player.PlayerUID));
            }
        }

        /// <summary>
        /// Tells the achievement system a unit was collected. The override code, such as an action
        /// item id, takes priority over the item or block code. Failures are logged and never reach
        /// the purchase or claim.
        /// </summary>
        private void FireCollectEvent(IServerPlayer player, ItemStack? stack, string? overrideCode = null)
        {
            if (player == null || stack == null) return;
            try
            {
                var achSys = sapi!.ModLoader.GetModSystem<AchievementSystem>(true);
                var achEvents = achSys?.Events;
                if (achEvents == null) return;
                string code = overrideCode ?? stack.Item?.Code?.ToString() ?? stack.Block?.Code?.ToString() ?? "";
                if (string.IsNullOrEmpty(code)) return;
                string? qualityTierKey = null;
                // A quality key like "<qualityId>:<tier>" is passed only when the stack has both a
                // quality id and a positive tier. Otherwise it is null.
                string? qId = stack.Attributes?.GetString("brinevan:qualityId", "") ?? "";
                if (!string.IsNullOrEmpty(qId))
                {
                    int qTier = stack.Attributes?.GetInt("brinevan:qualityTier", 0) ?? 0;
                    if (qTier > 0) qualityTierKey = qId + ":" + qTier;
                }
                achEvents.OnCollect(player, code, 1, qualityTierKey);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetwork] Failed to fire OnCollect event: {0}", ex);
            }
        }

        /// <summary>
        /// Flushes entries older than ten minutes of world time. Each one is removed first and then
        /// delivered to its owner if online, so it cannot be handed out twice. Owners not online
        /// are only dropped from memory, and this method does not touch their stored attribute.
        /// </summary>
        private void CleanupExpiredRewards()
        {
            // 10 * 60 * 1000 is 600,000 ms. An entry created at 1,000,000 expires once elapsed
            // time passes 1,600,000.
            long cutoff = sapi!.World.ElapsedMilliseconds - 10 * 60 * 1000;
            var expired = pendingRewards
                .Where(kvp => kvp.Value.CreatedMs < cutoff)
                .ToList();

            foreach (var kvp in expired)
            {
                pendingRewards.Remove(kvp.Key);
                var p = QuestOnlinePlayers.GetByUid(kvp.Value.PlayerUid);
                if (p != null)
                {
                    DeliverReward(p, kvp.Value);
                    PersistPendingRewards(p);
                }
            }
        }

        /// <summary>
        /// Drops the leaving player's in-memory entries without delivering them. Only the copy in
        /// their watched attributes remains, and OnPlayerNowPlaying reads it back.
        /// </summary>
        private void OnPlayerLeave(IServerPlayer player)
        {
            if (player == null) return;
            var keys = pendingRewards
                .Where(kvp => string.Equals(kvp.Value.PlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var k in keys) pendingRewards.Remove(k);
        }

        /// <summary>
        /// On join, stored rewards are loaded and delivered at once instead of waiting for a claim.
        /// The reel from the earlier session is gone by then.
        /// </summary>
        private void OnPlayerNowPlaying(IServerPlayer player)
        {
            var saved = LoadPersistedPendingRewards(player);
            if (saved == null || saved.Count == 0) return;

            // The stored attribute is cleared before delivery, so a second join event does not
            // deliver the same rewards again.
            player.Entity?.WatchedAttributes?.RemoveAttribute(PendingCaseRewardsKey);

            foreach (var reward in saved)
            {
                // Any live entry with the same token is removed, so a later claim or cleanup
                // cannot deliver it a second time.
                if (!string.IsNullOrEmpty(reward.Token)) pendingRewards.Remove(reward.Token);
                DeliverReward(player, reward);
            }
        }

        private const string PendingCaseRewardsKey = "vsquest:shop:pendingcaserewards";

        /// <summary>
        /// Rewrites the player's whole stored list from the current in-memory entries, or removes
        /// the attribute when none remain. Serialization errors are logged and leave the previous
        /// attribute in place.
        /// </summary>
        private void PersistPendingRewards(IServerPlayer player)
        {
            var tree = player?.Entity?.WatchedAttributes;
            if (tree == null) return;

            var mine = pendingRewards
                .Where(kvp => string.Equals(kvp.Value.PlayerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (mine.Count == 0)
            {
                tree.RemoveAttribute(PendingCaseRewardsKey);
                return;
            }

            try
            {
                using var ms = new System.IO.MemoryStream();
                using var writer = new System.IO.BinaryWriter(ms);
                // The layout is a count, then for each entry: token, CreatedMs, colour, action id,
                // rune id, rune amount, notice key, rune name, and the stack bytes with a length
                // prefix. LoadPersistedPendingRewards reads fields in exactly this order, so both
                // methods must change together.
                writer.Write(mine.Count);
                foreach (var kvp in mine)
                {
                    var r = kvp.Value;
                    writer.Write(kvp.Key ?? "");
                    writer.Write(r.CreatedMs);
                    writer.Write(r.ResultQualityColor ?? "");
                    writer.Write(r.ActionItemId ?? "");
                    writer.Write(r.RuneCurrencyId ?? "");
                    writer.Write(r.RuneCurrencyAmount);
                    writer.Write(r.RuneCurrencyNotify ?? "");
                    writer.Write(r.RuneCurrencyName ?? "");
                    if (r.Stack != null)
                    {
                        var bytes = r.Stack.ToBytes();
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                    else
                    {
                        // A length of -1 marks a rune reward with no stack. A length of 0 or more
                        // is followed by that many bytes.
                        writer.Write(-1);
                    }
                }
                // MarkPathDirty flags the changed watched attribute for the engine's sync and
                // save.
                tree.SetBytes(PendingCaseRewardsKey, ms.ToArray());
                tree.MarkPathDirty(PendingCaseRewardsKey);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] failed to persist pending case rewards: {0}", ex);
            }
        }

        /// <summary>
        /// Reads back the layout PersistPendingRewards writes. PlayerUid is always set to the
        /// loading player, and the stored token only matters for removing matching live entries.
        /// </summary>
        private List<PendingCaseReward>? LoadPersistedPendingRewards(IServerPlayer? player)
        {
            var bytes = player?.Entity?.WatchedAttributes?.GetBytes(PendingCaseRewardsKey, null);
            if (bytes == null || bytes.Length == 0) return null;
            var rewards = new List<PendingCaseReward>();
            try
            {
                using var ms = new System.IO.MemoryStream(bytes);
                using var reader = new System.IO.BinaryReader(ms);
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var reward = new PendingCaseReward
                    {
                        Token = reader.ReadString(),
                        CreatedMs = reader.ReadInt64(),
                        ResultQualityColor = reader.ReadString(),
                        ActionItemId = reader.ReadString(),
                        RuneCurrencyId = reader.ReadString(),
                        RuneCurrencyAmount = reader.ReadInt32(),
                        RuneCurrencyNotify = reader.ReadString(),
                        RuneCurrencyName = reader.ReadString(),
                        PlayerUid = player!.PlayerUID
                    };
                    int len = reader.ReadInt32();
                    if (len >= 0)
                    {
                        // The stack is rebuilt from its bytes and then bound to the world's item
                        // or block, so it can be given and named.
                        reward.Stack = new ItemStack(reader.ReadBytes(len));
                        reward.Stack.ResolveBlockOrItem(sapi!.World);
                    }
                    rewards.Add(reward);
                }
            }
            catch (Exception ex)
            {
                // Any read error discards the whole list. OnPlayerNowPlaying then delivers nothing
                // and leaves the attribute in place.
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] failed to read persisted case rewards for {0}: {1}", player?.PlayerUID, ex);
                return null;
            }
            return rewards;
        }

        /// <summary>
        /// A vendor counts only if it is alive, in the player's dimension and within range on each
        /// axis, and its quest-giver behaviour has the same shop id, compared case-insensitively. A
        /// missing entity or empty shop id is treated as no vendor.
        /// </summary>
        private bool IsShopVendorNearby(IServerPlayer player, string shopId)
        {
            var pos = player?.Entity?.Pos;
            if (pos == null || string.IsNullOrWhiteSpace(shopId) || sapi == null) return false;

            int dim = pos.Dimension;
            var vendors = sapi.World.GetEntitiesAround(pos.XYZ, ShopBuyMaxDistance, ShopBuyMaxDistance,
                e => e != null && e.Alive && e.Pos.Dimension == dim
                     && string.Equals(e.GetBehavior<EntityBehaviorQuestGiver>()?.ShopId, shopId, StringComparison.OrdinalIgnoreCase));
            return vendors != null && vendors.Length > 0;
        }

        /// <summary>
        /// Blank messages are skipped, so an empty localization entry sends nothing.
        /// </summary>
        private void Msg(IServerPlayer player, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            player.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        /// <summary>
        /// Returns a translation or null. Both an empty result and a result equal to the key count
        /// as untranslated, which lets callers chain fallbacks with ??.
        /// </summary>
        private static string? ResolveL(string? langCode, string? key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string translated = LocalizationUtils.GetL(langCode, key);
            if (string.IsNullOrWhiteSpace(translated) || string.Equals(translated, key, System.StringComparison.OrdinalIgnoreCase)) return null;
            return translated;
        }

        /// <summary>
        /// Returns the 1-based position of the stack's quality id in the shop's quality list, or in
        /// the default list. It returns 0 when the stack has no id or the id is not in the list.
        /// </summary>
        private static int QualityTierOf(ItemStack stack, string[]? qualityIds)
        {
            string id = stack?.Attributes?.GetString("brinevan:qualityId");
            if (string.IsNullOrEmpty(id)) return 0;
            var ids = (qualityIds != null && qualityIds.Length > 0) ? qualityIds : ItemQualityService.TrialQualityIds;
            int idx = Array.FindIndex(ids, q => string.Equals(q, id, StringComparison.OrdinalIgnoreCase));
            return idx + 1;
        }

        /// <summary>
        /// The pity tracker must know the definition before RecordOpen/GetGuaranteedQuality.
        /// </summary>
        private static void EnsureShopPityDefinitions(ShopConfig? shop, IPityProvider? pity)
        {
            // qualityOpens maps a quality tier index to the number of opens before that tier is
            // guaranteed. Nothing is registered without thresholds, a pity provider and a current
            // tracker.
            var thresholds = shop?.cases?.pity?.qualityOpens;
            var tracker = PityTracker.Current;
            if (pity == null || tracker == null || thresholds == null || thresholds.Count == 0) return;

            // Case tiers are gathered from the shop items and from their bonus-drop pools, so
            // bonus cases also get pity definitions.
            var tiers = new HashSet<int>();
            foreach (var it in shop.items ?? new List<ShopItemConfig>())
            {
                if (it == null) continue;
                if (it.caseTier > 0) tiers.Add(it.caseTier);
                foreach (var pool in it.bonusDrop?.pools ?? Array.Empty<ShopBonusDropPool>())
                    if (pool != null && pool.caseTier > 0) tiers.Add(pool.caseTier);
            }

            var tierQualityKeys = shop.cases.qualityNameKeys;

            foreach (int tier in tiers)
            {
                string id = GetPityDefinitionId(shop, tier);
                // Existing definitions are kept, so this can run before every case open and shop
                // refresh without re-registering.
                if (pity.TryGetDefinition(id, out var existing) && existing != null) continue;

                var def = new PityDefinition { definitionId = id };
                // Rules are added in ascending tier order. Keys below 2 and counts of 0 or less
                // are skipped. The display key for tier k is qualityNameKeys[k - 1], for example
                // tier 3 uses index 2, when that index exists.
                foreach (var kv in thresholds.OrderBy(k => k.Key))
                {
                    if (kv.Key < 2 || kv.Value <= 0) continue;
                    string? keyName = (tierQualityKeys != null && kv.Key >= 2 && kv.Key - 1 < tierQualityKeys.Length)
                        ? tierQualityKeys[kv.Key - 1] : null;
                    def.rules.Add(new PityTierRule
                    {
                        qualityTierIndex = kv.Key,
                        opensUntilGuarantee = kv.Value,
                        displayNameKey = keyName,
                    });
                }
                tracker.RegisterDefinition(def);
            }
        }


        /// <summary>
        /// A configured prefix followed by the tier gives ids like "&lt;prefix&gt;3". Without a
        /// prefix the id is "&lt;shopId&gt;-case-tier3". Opening, recording and display must all
        /// build ids here so they share counters.
        /// </summary>
        private static string GetPityDefinitionId(ShopConfig? shop, int caseTier)
        {
            string? prefix = shop?.cases?.pity?.pityDefinitionPrefix;
            if (!string.IsNullOrWhiteSpace(prefix)) return $"{prefix}{caseTier}";
            return $"{shop?.shopId}-case-tier{caseTier}";
        }

        /// <summary>
        /// Turns each configured item into a ShopItemData for the GUI. It works out the lock state
        /// the same way as OnBuyRequest and adds status and lore text, reel chances, quality
        /// chances, pity counters, progression bonuses and bonus-drop text. Null items, items
        /// without a code and hidden, unmet quest-gated items are left out.
        /// </summary>
        private ShopItemData[] BuildShopItems(ShopConfig shop, int playerReputation, string playerUid, int totalKillCount = 0, IShopContextProvider? provider = null)
        {
            if (shop?.items == null || shop.items.Count == 0) return Array.Empty<ShopItemData>();

            provider = provider ?? contextProvider;

            List<ShopItemData> list = new List<ShopItemData>(shop.items.Count);
            var onlinePlayer = QuestOnlinePlayers.GetByUid(playerUid);
            // The player's own language is used when they are online, otherwise the server locale
            // and then "en".
            string langCode = onlinePlayer?.LanguageCode ?? Lang.CurrentLocale ?? "en";

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            foreach (var it in shop.items)
            {
                if (it == null || string.IsNullOrWhiteSpace(it.itemCode)) continue;

                int purchasesMade = provider?.GetPurchaseCount(playerUid, it.itemCode) ?? 0;
                long lastPurchaseMs = 0L;
                if (it.weeklyCooldownHours > 0)
                {
                    lastPurchaseMs = provider?.GetLastPurchaseTimestamp(playerUid, it.itemCode) ?? 0L;
                }

                int completedRequiredQuests = 0;
                // Items without a quest requirement count as satisfied. The quest window uses the
                // same since-time rule as OnBuyRequest, so the GUI and the purchase gate agree.
                bool completedGateSatisfied = it.requiredCompletedQuests <= 0;
                if (!completedGateSatisfied)
                {
                    long completedSinceMs = 0L;
                    if (it.weeklyCooldownHours > 0)
                    {
                        completedSinceMs = lastPurchaseMs > 0L
                            ? lastPurchaseMs
                            : now - ((long)it.weeklyCooldownHours * 60L * 60L * 1000L);
                    }

                    completedRequiredQuests = provider?.GetCompletedQuestCountSince(playerUid, it.requiredCompletedQuestIds, completedSinceMs) ?? 0;
                    completedGateSatisfied = completedRequiredQuests >= it.requiredCompletedQuests;
                }

                // Hidden-until-unlocked items are left out entirely while their quest gate is
                // unmet.
                if (it.isHiddenUntilUnlocked && !completedGateSatisfied)
                {
                    continue;
                }

                bool isOnCooldown = false;
                int remainingSeconds = 0;
                if (it.weeklyCooldownHours > 0)
                {
                    long nextAvailableMs = lastPurchaseMs + ((long)it.weeklyCooldownHours * 60L * 60L * 1000L);
                    if (now < nextAvailableMs)
                    {
                        isOnCooldown = true;
                        // Remaining cooldown is shown in whole seconds. For example, 90,500 ms
                        // left becomes 90 seconds.
                        remainingSeconds = (int)((nextAvailableMs - now) / 1000L);
                    }
                }

                bool isLockedByReputation = playerReputation < it.requiredReputation;

                // Reputation, quest gate and cooldown all lock an item. Reaching the purchase
                // limit is tracked separately, in isMaxed.
                bool isLocked = isLockedByReputation || !completedGateSatisfied || isOnCooldown;

                bool isMaxed = (it.maxPurchases > 0 && purchasesMade >= it.maxPurchases);

                // The free-item border colour applies only when the currency cost is 0, there is
                // no item cost and the shop sets a colour.
                ShopItemData data = new ShopItemData
                {
                    ItemCode = it.itemCode,
                    NameKey = it.nameKey,
                    DisplayName = it.displayName,
                    Cost = it.cost,
                    CostCurrency = it.costCurrency,
                    CostItem = it.costItem,
                    CostItemCount = it.costItemCount,
                    CustomIconKey = it.customIconKey,
                    RequiredReputation = it.requiredReputation,
                    IsLocked = isLocked,
                    MaxPurchases = it.maxPurchases,
                    PurchasesMade = purchasesMade,
                    BorderColor = (it.cost == 0 && string.IsNullOrWhiteSpace(shop.freeItemBorderColor) == false && string.IsNullOrWhiteSpace(it.costItem))
                        ? shop.freeItemBorderColor
                        : null
                };

                var statusReasons = new List<string>();
                // A maxed item shows only "Already purchased". Otherwise a locked item lists each
                // reason whose language key exists, joined with " | ".
                if (isMaxed)
                {
                    statusReasons.Add(LocalizationUtils.GetSafeMatching("brinevan:shop-already-purchased", "Already purchased"));
                }
                else if (isLocked)
                {
                    if (isOnCooldown)
                    {
                        // GetL returning the key itself means the key is missing, and that reason
                        // is left out instead of showing a raw key.
                        var cooldownText = LocalizationUtils.GetL(langCode, "brinevan:shop-cooldown-remaining");
                        if (!string.Equals(cooldownText, "brinevan:shop-cooldown-remaining", System.StringComparison.OrdinalIgnoreCase))
                        {
                            statusReasons.Add(string.Format(cooldownText, FormatDuration(remainingSeconds, langCode)));
                        }
                    }
                    if (!completedGateSatisfied)
                    {
                        var requiredText = LocalizationUtils.GetL(langCode, "brinevan:shop-quests-required");
                        if (!string.Equals(requiredText, "brinevan:shop-quests-required", System.StringComparison.OrdinalIgnoreCase))
                        {
                            statusReasons.Add(string.Format(requiredText, it.requiredCompletedQuests, completedRequiredQuests));
                        }
                    }
                    if (isLockedByReputation)
                    {
                        if (it.requiredReputation > 0)
                        {
                            var reqRepText = LocalizationUtils.GetL(langCode, "brinevan:shop-requires-reputation");
                            if (!string.Equals(reqRepText, "brinevan:shop-requires-reputation", System.StringComparison.OrdinalIgnoreCase))
                            {
                                statusReasons.Add(string.Format(reqRepText, it.requiredReputation));
                            }
                        }
                    }
                }

                if (statusReasons.Count > 0)
                {
                    data.StatusText = string.Join(" | ", statusReasons);
                }

                if (it.casePool != null && it.casePool.Length > 0)
                {
                    data.CasePoolNames = it.casePool.ToArray();
                }

                // When present, rarity entries replace the casePool list. Each item gets its
                // rarity's share of the total weight split evenly. With weights 90 for three items
                // and 10 for one item, each of the three shows 30% and the single one 10%. Rarest
                // tiers are listed first.
                if (it.caseRarities != null && it.caseRarities.Length > 0)
                {
                    var rarityEntries = it.caseRarities
                        .Where(r => r != null && r.weight > 0 && r.items != null && r.items.Length > 0)
                        .ToList();
                    float totalW = rarityEntries.Sum(r => r.weight);
                    if (totalW > 0f)
                    {
                        var names = new List<string>();
                        var chances = new List<float>();
                        foreach (var rarity in rarityEntries.OrderBy(r => r.weight))
                        {
                            float each = (rarity.weight / totalW) * 100f / rarity.items.Length;
                            foreach (var code in rarity.items)
                            {
                                if (string.IsNullOrWhiteSpace(code)) continue;
                                names.Add(code);
                                chances.Add(each);
                            }
                        }
                        data.CasePoolNames = names.ToArray();
                        data.CasePoolChances = chances.ToArray();
                    }
                }

                // Rune cases list the rune amount range first and then the bonus-drop items,
                // replacing any earlier list.
                if (it.runeCurrency != null && !string.IsNullOrWhiteSpace(it.runeCurrency.runeId))
                {
                    // Rune case: show the rune's currency amount as the reward
                    data.CasePoolNames = BuildRuneCaseRewardNames(it, shop, langCode);
                }

                // Random-tier items merge the pools of all tiers. Each tier's percentage is split
                // evenly across its pool, and repeated codes add up. Tiers at 75% with [a, b, c]
                // and 25% with [a] give a 50%, b 25% and c 25%.
                if (it.randomCaseTiers != null && it.randomCaseTiers.Length > 0)
                {
                    var pcts = WeightedRandom.GetPercentages(
                        it.randomCaseTiers.Where(static t => t != null),
                        static t => t.weight);

                    var combinedPool = new List<string>();
                    var combinedChances = new List<float>();
                    var indexByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (t, pct) in pcts)
                    {
                        var pool = t.casePool;
                        if (pool == null || pool.Length == 0)
                        {
                            var tierTpl = shop?.items?.FirstOrDefault(it => it.caseTier == t.caseTier && it.casePool != null && it.casePool.Length > 0);
                            pool = tierTpl?.casePool;
                        }
                        if (pool == null || pool.Length == 0) continue;

                        float each = pct / pool.Length;
                        foreach (var code in pool)
                        {
                            if (string.IsNullOrWhiteSpace(code)) continue;
                            if (indexByCode.TryGetValue(code, out int idx))
                                combinedChances[idx] += each;
                            else
                            {
                                indexByCode[code] = combinedPool.Count;
                                combinedPool.Add(code);
                                combinedChances.Add(each);
                            }
                        }
                    }
                    if (combinedPool.Count > 0)
                    {
                        data.CasePoolNames = combinedPool.ToArray();
                        data.CasePoolChances = combinedChances.ToArray();
                    }
                }

                var loreParts = new List<string>();

                if (!string.IsNullOrWhiteSpace(it.nameKey))
                {
                    // Lore comes from "<nameKey>-lore" when that key is translated. Rune and
                    // random-tier items get placeholder values filled in by FormatLore.
                    string loreKey = it.nameKey + "-lore";
                    string loreFull = LocalizationUtils.GetL(langCode, loreKey);
                    if (!string.IsNullOrWhiteSpace(loreFull) && !string.Equals(loreFull, loreKey, System.StringComparison.OrdinalIgnoreCase))
                    {
                        loreParts.Add(FormatLore(loreFull, it, shop, langCode));
                    }
                }

                // Quest progress lore uses a completed or a required template, each given the
                // required count and the current count.
                if (it.requiredCompletedQuests > 0)
                {
                    if (completedGateSatisfied)
                    {
                        var prog = LocalizationUtils.GetL(langCode, "brinevan:shop-quests-completed");
                        if (!string.Equals(prog, "brinevan:shop-quests-completed", System.StringComparison.OrdinalIgnoreCase))
                        {
                            loreParts.Add(string.Format(prog, it.requiredCompletedQuests, completedRequiredQuests));
                        }
                    }
                    else
                    {
                        var req = LocalizationUtils.GetL(langCode, "brinevan:shop-quests-required");
                        if (!string.Equals(req, "brinevan:shop-quests-required", System.StringComparison.OrdinalIgnoreCase))
                        {
                            loreParts.Add(string.Format(req, it.requiredCompletedQuests, completedRequiredQuests));
                        }
                    }
                }

                if (it.weeklyCooldownHours > 0)
                {
                    if (isOnCooldown)
                    {
                        var cd = LocalizationUtils.GetL(langCode, "brinevan:shop-cooldown-remaining");
                        if (!string.Equals(cd, "brinevan:shop-cooldown-remaining", System.StringComparison.OrdinalIgnoreCase))
                        {
                            loreParts.Add(string.Format(cd, FormatDuration(remainingSeconds, langCode)));
                        }
                    }
                    else
                    {
                        var ready = LocalizationUtils.GetL(langCode, "brinevan:shop-cooldown-ready");
                        if (!string.Equals(ready, "brinevan:shop-cooldown-ready", System.StringComparison.OrdinalIgnoreCase))
                        {
                            loreParts.Add(string.Format(ready, it.weeklyCooldownHours));
                        }
                    }
                }

                // Once unlocked, the lore lists each tier's chance rounded to whole percent, like
                // "T1: 60%, T2: 40%". While locked, it names the required quest count instead.
                if (it.randomCaseTiers != null && it.randomCaseTiers.Length > 0)
                {
                    if (completedGateSatisfied)
                    {
                        var rt = LocalizationUtils.GetL(langCode, "brinevan:shop-random-tier");
                        if (!string.Equals(rt, "brinevan:shop-random-tier", System.StringComparison.OrdinalIgnoreCase))
                        {
                            var tierPcts = WeightedRandom.GetPercentages(
                                it.randomCaseTiers.Where(static t => t != null),
                                static t => t.weight);

                            var parts = new List<string>(it.randomCaseTiers.Length);
                            foreach (var (t, pct) in tierPcts)
                            {
                                if (t == null) continue;
                                parts.Add($"T{t.caseTier}: {pct:0}%");
                            }
                            loreParts.Add(string.Format(rt, string.Join(", ", parts)));
                        }
                    }
                    else
                    {
                        var rt = LocalizationUtils.GetL(langCode, "brinevan:shop-random-tier-locked");
                        if (!string.Equals(rt, "brinevan:shop-random-tier-locked", System.StringComparison.OrdinalIgnoreCase))
                        {
                            loreParts.Add(string.Format(rt, it.requiredCompletedQuests));
                        }
                    }
                }

                // Lore parts are joined with "<br>" for the GUI's rich text.
                if (loreParts.Count > 0)
                {
                    data.CaseLoreDescription = string.Join("<br>", loreParts);
                }

                // Quality chance lines apply only to plain case tiers, meaning no rune currency
                // and no rarity table. Weights need at least four entries, and only the first four
                // are shown.
                if (it.caseTier > 0 && it.runeCurrency == null && it.caseRarities is not { Length: > 0 })
                {
                    int[]? caseTierWeights = null;
                    shop.cases?.qualityWeights?.TryGetValue(it.caseTier, out caseTierWeights);
                    if (caseTierWeights is { Length: >= 4 })
                    {
                        // Base chances are each weight over the sum of the first four. Weights 60,
                        // 30, 8 and 2 give 60%, 30%, 8% and 2%.
                        float total = caseTierWeights[0] + caseTierWeights[1] + caseTierWeights[2] + caseTierWeights[3];
                        if (total > 0f)
                        {
                            float[] ctx = {
                                caseTierWeights[0] * 100f / total,
                                caseTierWeights[1] * 100f / total,
                                caseTierWeights[2] * 100f / total,
                                caseTierWeights[3] * 100f / total
                            };
                            var cps = provider?.GetCaseProgressionSystem();
                            CaseProgressionTierConfig? pcfg = null;
                            shop.cases?.progression?.TryGetValue(it.caseTier, out pcfg);
                            // Effective chances include any case-progression bonus. Without a
                            // progression system the base chances are shown unchanged.
                            float[] eff = cps?.GetEffectiveChances(playerUid, shop.shopId, it.caseTier, caseTierWeights, pcfg)
                                          ?? ctx;
                            var qKeys = shop.cases?.qualityNameKeys;
                            // Quality names come from qualityNameKeys at the same index when set,
                            // through nested and then flat lookup. The fixed English name is the
                            // fallback.
                            string N(int idx, string fallback) =>
                                (qKeys is { Length: var len } && idx < len && !string.IsNullOrWhiteSpace(qKeys[idx]))
                                    ? (LocalizationUtils.GetFromNested(qKeys[idx], langCode)
                                       ?? LocalizationUtils.GetL(langCode, qKeys[idx])
                                       ?? fallback)
                                    : fallback;
                            string[] names = { N(0, "Dim"), N(1, "Shimmering"), N(2, "Radiant"), N(3, "Abyssal") };
                            var bonusParts = new List<string>(4);
                            for (int qi = 0; qi < 4; qi++)
                            {
                                // A gain of more than 0.05 points is shown as "(+n%)". For
                                // example, a base of 8% raised to 11% shows "11% (+3%)".
                                float delta = eff[qi] - ctx[qi];
                                if (delta > 0.05f)
                                    bonusParts.Add($"{names[qi]}: {eff[qi]:0}% (+{delta:0}%)");
                                else
                                    bonusParts.Add($"{names[qi]}: {eff[qi]:0}%");
                            }
                            data.EffectiveChancesText = string.Join("\n", bonusParts);
                        }
                    }
                }

                // Pity progress for plain case tiers reads the player's counters for quality tier
                // indexes 3 and 4 into the Radiant and Abyssal fields.
                if (it.caseTier > 0 && it.runeCurrency == null && it.caseRarities is not { Length: > 0 })
                {
                    string singlePitySetKey = GetPityDefinitionId(shop, it.caseTier);
                    var singlePityTracker = provider?.GetPityProvider();
                    if (singlePityTracker != null)
                    {
                        var counters = singlePityTracker.GetCounters(playerUid, singlePitySetKey);
                        if (counters != null)
                        {
                            data.PityRadiantCurrent = counters.opensSinceQuality.GetValueOrDefault(3, 0);
                            data.PityAbyssalCurrent = counters.opensSinceQuality.GetValueOrDefault(4, 0);
                        }
                        // Caps come from the registered rules for tiers 3 and 4. If there is no
                        // definition, or no pity provider at all, the shop's radiantOpens and
                        // abyssalOpens are used, with ShopPityConfig defaults behind them.
                        if (singlePityTracker.TryGetDefinition(singlePitySetKey, out var singlePityDef) && singlePityDef?.rules != null)
                        {
                            int singleRadiantCap = 0, singleAbyssalCap = 0;
                            foreach (var rule in singlePityDef.rules)
                            {
                                if (rule.qualityTierIndex == 3) singleRadiantCap = rule.opensUntilGuarantee;
                                else if (rule.qualityTierIndex == 4) singleAbyssalCap = rule.opensUntilGuarantee;
                            }
                            data.PityRadiantCap = singleRadiantCap;
                            data.PityAbyssalCap = singleAbyssalCap;
                        }
                        else
                        {
                            data.PityRadiantCap = shop.cases?.pity?.radiantOpens ?? new ShopPityConfig().radiantOpens;
                            data.PityAbyssalCap = shop.cases?.pity?.abyssalOpens ?? new ShopPityConfig().abyssalOpens;
                        }
                    }
                    else
                    {
                        data.PityRadiantCap = shop.cases?.pity?.radiantOpens ?? new ShopPityConfig().radiantOpens;
                        data.PityAbyssalCap = shop.cases?.pity?.abyssalOpens ?? new ShopPityConfig().abyssalOpens;
                    }
                }

                if (it.caseTier > 0 && it.runeCurrency == null && it.caseRarities is not { Length: > 0 })
                {
                    // Open count, progression bonuses and caps are filled only for plain case
                    // tiers. Bonuses need both a progression system and a tier config, while caps
                    // only need the config.
                    var singleCaseProg = provider?.GetCaseProgressionSystem();
                    data.CaseOpens = singleCaseProg?.GetOpenCount(playerUid, shop.shopId, it.caseTier) ?? 0;

                    CaseProgressionTierConfig? singleProgCfg = null;
                    shop.cases?.progression?.TryGetValue(it.caseTier, out singleProgCfg);
                    if (singleCaseProg != null && singleProgCfg != null)
                    {
                        var (shim, rad, aby) = singleCaseProg.GetBonus(playerUid, shop.shopId, it.caseTier, singleProgCfg);
                        data.ProgressionShimmeringBonus = shim;
                        data.ProgressionRadiantBonus = rad;
                        data.ProgressionAbyssalBonus = aby;
                    }
                    if (singleProgCfg != null)
                    {
                        data.ProgressionShimmeringCap = singleProgCfg.shimmeringCap;
                        data.ProgressionRadiantCap = singleProgCfg.radiantCap;
                        data.ProgressionAbyssalCap = singleProgCfg.abyssalCap;
                    }
                }

                // Bonus-drop text is built for any item with a bonus drop, whatever its other
                // settings.
                if (it.bonusDrop != null)
                    data.BonusDropText = BuildBonusDropText(shop, it, playerUid, langCode, provider);

                list.Add(data);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Rolls a rune-currency amount, stores it as a pending reward and plays a reel whose
        /// result is the currency. A successful bonus drop replaces the runes entirely. A missing
        /// rune system or an unknown rune id fails the purchase so it is refunded.
        /// </summary>
        private bool ProcessRuneCurrencyReward(IServerPlayer player, ShopItemConfig itemCfg, ShopConfig? shop, IShopContextProvider? provider = null)
        {
            var rc = itemCfg.runeCurrency;
            if (rc == null || string.IsNullOrWhiteSpace(rc.runeId))
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] ProcessRuneCurrencyReward: missing runeCurrency for item '{0}'", itemCfg?.itemCode);
                return false;
            }
            QuestLog.Debug("players/player-rewards",
                "[ShopNetworkHandler] ProcessRuneCurrencyReward: player='{0}' item='{1}' runeId='{2}'",
                player?.PlayerName, itemCfg.itemCode, rc.runeId);

            // The bonus drop opens its own case and pending reward. On success no runes are rolled
            // and the purchase is still counted as successful.
            if (itemCfg.bonusDrop != null && TryBonusDrop(player!, itemCfg, shop, provider))
                return true;

            var runeSystem = sapi!.ModLoader.GetModSystem<RuneSystem>(true);
            if (runeSystem == null)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] RuneSystem not available for rune currency reward '{0}'", itemCfg.itemCode);
                return false;
            }

            var runeDef = runeSystem.GetDef(rc.runeId);
            if (runeDef == null)
            {
                QuestLog.Warning("system/errors",
                    "[ShopNetworkHandler] Unknown rune '{0}' for currency reward '{1}'", rc.runeId, itemCfg.itemCode);
                return false;
            }

            // The amount is uniform over min to max inclusive. With min 5 and max 10, Next(6)
            // gives 5 to 10. If max is not above min, the amount is min.
            int range = Math.Max(0, rc.maxAmount - rc.minAmount);
            int runeAmount = rc.minAmount + (range <= 0 ? 0 : sapi.World.Rand.Next(range + 1));
            // A roll of 0 or less returns success without storing a reward or sending a reel, so
            // payment is kept and the purchase is recorded.
            if (runeAmount <= 0) return true;

            string currencyDisplayName = GetRuneCurrencyDisplayName(shop, rc.runeId, player!.LanguageCode);
            string runeColor = GetRuneCurrencyColor(shop, rc.runeId, runeDef);
            // Reel codes come from casePool, or else a single code from customIconKey, the item
            // code, or a fixed gear code, in that order. The first code is shown as the result.
            var poolItemCodes = itemCfg.casePool;
            if (poolItemCodes == null || poolItemCodes.Length == 0)
            {
                string reelFallback = !string.IsNullOrWhiteSpace(itemCfg.customIconKey)
                    ? itemCfg.customIconKey!
                    : !string.IsNullOrWhiteSpace(itemCfg.itemCode)
                        ? itemCfg.itemCode!
                        : "game:gear-temporal";
                poolItemCodes = new[] { reelFallback };
            }
            string resultItemCode = poolItemCodes[0];
            var currencyReelCodes = poolItemCodes;
            // Bonus-drop item codes are added to the reel for show only. currencyReelCodes keeps
            // the currency-only list the client receives as CurrencyCodes.
            if (itemCfg.bonusDrop != null)
                poolItemCodes = poolItemCodes.Concat(BonusReelCodes(itemCfg)).Distinct().ToArray();

            // The entry carries no stack, so DeliverReward takes its rune branch. CaseTheme and
            // EventId are not set, and the claim gives no chat broadcast.
            string token = Guid.NewGuid().ToString("N");
            pendingRewards[token] = new PendingCaseReward
            {
                Token = token,
                PlayerUid = player.PlayerUID,
                CreatedMs = sapi.World.ElapsedMilliseconds,
                ResultQualityColor = runeColor,
                RuneCurrencyId = rc.runeId,
                RuneCurrencyAmount = runeAmount,
                RuneCurrencyNotify = rc.notifyLangKey,
                RuneCurrencyName = currencyDisplayName,
                Stack = null,
                ActionItemId = itemCfg.itemCode
            };
            PersistPendingRewards(player);

            QuestLog.Debug("players/player-rewards",
                "[ShopNetworkHandler] ProcessRuneCurrencyReward: sending StartCaseOpenAnimationMessage to player='{0}' item='{1}' amount={2} runeId='{3}'",
                player.PlayerName, itemCfg.itemCode, runeAmount, rc.runeId);

            // The quality line shows the gain, such as "+7 <currency name>". The case tier
            // defaults to 1, and a missing open sound falls back to the shop's purchase sound.
            _channel?.SendToPlayer(new StartCaseOpenAnimationMessage
            {
                PoolItemIds = poolItemCodes,
                PoolItemNames = poolItemCodes,
                PoolItemCodes = poolItemCodes,
                ResultItemId = resultItemCode,
                ResultItemName = currencyDisplayName,
                ResultItemCode = resultItemCode,
                ResultQualityName = $"+{runeAmount} {currencyDisplayName}",
                ResultQualityColor = runeColor,
                ClaimToken = token,
                CaseTier = itemCfg.caseTier > 0 ? itemCfg.caseTier : 1,
                CaseOpenSound = !string.IsNullOrWhiteSpace(itemCfg.caseOpenSound)
                    ? itemCfg.caseOpenSound
                    : shop?.purchaseSound,
                CaseTheme = ResolveCaseTheme(itemCfg, shop),
                CaseDuration = ResolveCaseDuration(itemCfg, shop),
                ResultItemQuantity = runeAmount,
                CurrencyCodes = currencyReelCodes
            }, player);
            return true;
        }

        // Misses on a bonus-drop case item's displayed chance: +lift percentage
        // points per miss since the last hit, capped. Persisted per player.
        private static string BonusMissKey(ShopConfig? shop, ShopItemConfig itemCfg)
            => "brinevan:bonusmiss:" + shop?.shopId + ":" + itemCfg?.itemCode;

        /// <summary>
        /// Per-player custom data from the server player data. It is null when the player has no
        /// record or the API is missing, and miss counts are then neither read nor stored.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string>? CustomDataOf(string playerUid)
            => sapi?.PlayerData?.GetPlayerDataByUid(playerUid)?.CustomPlayerData;

        /// <summary>
        /// Missing or unparsable values count as 0 misses.
        /// </summary>
        private int GetBonusMisses(string playerUid, ShopConfig? shop, ShopItemConfig itemCfg)
        {
            var cd = CustomDataOf(playerUid);
            return cd != null && cd.TryGetValue(BonusMissKey(shop, itemCfg), out var v)
                   && int.TryParse(v, out int m) ? m : 0;
        }

        /// <summary>
        /// A count of 0 or less deletes the key instead of storing "0", so players with no misses
        /// keep no entry.
        /// </summary>
        private void SetBonusMisses(string playerUid, ShopConfig? shop, ShopItemConfig itemCfg, int misses)
        {
            var cd = CustomDataOf(playerUid);
            if (cd == null) return;
            if (misses <= 0) cd.Remove(BonusMissKey(shop, itemCfg));
            else cd[BonusMissKey(shop, itemCfg)] = misses.ToString();
        }

        /// <summary>
        /// Chance grows by chancePerMiss for each miss and is capped at the larger of maxChance and
        /// baseChance. With base 0.1, step 0.02 and max 0.3, five misses give 0.2 and twenty give
        /// 0.3. Negative miss counts count as 0.
        /// </summary>
        internal static float BonusChance(ShopBonusDropConfig cfg, int misses)
        {
            float max = Math.Max(cfg.maxChance, cfg.baseChance);
            return Math.Min(max, cfg.baseChance + Math.Max(0, misses) * cfg.chancePerMiss);
        }

        /// <summary>
        /// Tries rare drops first, each with its own independent roll. Then it rolls the main
        /// chance, which grows with misses. A miss adds one to the stored count and returns false
        /// so runes are given instead. A hit picks a pool by weight, opens it as a case and resets
        /// the count.
        /// </summary>
        private bool TryBonusDrop(IServerPlayer player, ShopItemConfig itemCfg, ShopConfig? shop, IShopContextProvider? provider)
        {
            var cfg = itemCfg.bonusDrop!;
            var rand = sapi!.World.Rand;

            var pools = (cfg.pools ?? Array.Empty<ShopBonusDropPool>())
                .Where(p => p != null && p.items is { Length: > 0 } && p.weight > 0)
                .ToArray();
            // Rare drops open as a case at the highest pool tier, or at the item's own tier when
            // there are no pools, never below 1.
            int multiLiftCap = pools.Length > 0
                ? pools.Max(static p => p.caseTier)
                : Math.Max(1, itemCfg.caseTier);
            {
                foreach (var rare in cfg.rare ?? Array.Empty<ShopRareDrop>())
                {
                    // Each rare entry is rolled on its own. NextDouble below its chance triggers
                    // it, so a chance of 0.01 fires about once per hundred tries. The first rare
                    // drop that opens successfully ends the method.
                    if (string.IsNullOrWhiteSpace(rare?.item) || rand.NextDouble() >= rare.chance) continue;
                    if (OpenBonusCase(player, itemCfg, shop, provider, multiLiftCap, new[] { rare.item }))
                    {
                        QuestLog.Important("players/player-rewards",
                            "[ShopNetworkHandler] Rare bonus drop '{0}' for player='{1}' from '{2}'",
                            rare.item, player.PlayerName, itemCfg.itemCode);
                        return true;
                    }
                }
            }

            // Without usable pools, only rare drops can fire, and the miss count is left
            // unchanged.
            if (pools.Length == 0) return false;

            int misses = GetBonusMisses(player.PlayerUID, shop, itemCfg);
            if (rand.NextDouble() >= BonusChance(cfg, misses))
            {
                SetBonusMisses(player.PlayerUID, shop, itemCfg, misses + 1);
                return false;
            }

            var pool = WeightedRandom.Pick(pools, p => p.weight, rand);
            // If the chosen case fails to open, false is returned with the miss count unchanged,
            // and the caller gives runes.
            if (!OpenBonusCase(player, itemCfg, shop, provider, pool.caseTier, pool.items))
                return false;
            SetBonusMisses(player.PlayerUID, shop, itemCfg, 0);
            return true;
        }

        /// <summary>
        /// Lists all bonus pool and rare item ids with duplicates removed, mapping action-item ids
        /// to their base item codes so the reel can draw them.
        /// </summary>
        private string[] BonusReelCodes(ShopItemConfig itemCfg)
        {
            var candidates = (itemCfg.bonusDrop?.pools ?? Array.Empty<ShopBonusDropPool>())
                .Where(p => p?.items != null)
                .SelectMany(p => p.items!)
                .Concat((itemCfg.bonusDrop?.rare ?? Array.Empty<ShopRareDrop>()).Select(r => r?.item))
                .Where(id => !string.IsNullOrWhiteSpace(id));
            var itemSystem = sapi!.ModLoader.GetModSystem<ItemSystem>(true);
            return candidates
                .Select(id => itemSystem?.ActionItemRegistry != null
                              && itemSystem.ActionItemRegistry.TryGetValue(id, out var e)
                              && !string.IsNullOrWhiteSpace(e.itemCode) ? e.itemCode! : id)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Picks the code that stands for rune currency on a bonus-case reel, using the same order
        /// as the reel fallback in ProcessRuneCurrencyReward.
        /// </summary>
        private static string CurrencyReelCode(ShopItemConfig itemCfg)
        {
            if (itemCfg.casePool != null && itemCfg.casePool.Length > 0)
                return itemCfg.casePool[0];
            return !string.IsNullOrWhiteSpace(itemCfg.customIconKey) ? itemCfg.customIconKey!
                 : !string.IsNullOrWhiteSpace(itemCfg.itemCode) ? itemCfg.itemCode
                 : "game:gear-temporal";
        }

        /// <summary>
        /// Wraps the chosen items in a temporary case config at the given tier and opens it through
        /// the normal case path, so quality, pity and progression all apply. Its reel also shows
        /// the other bonus codes and the currency code.
        /// </summary>
        private bool OpenBonusCase(IServerPlayer player, ShopItemConfig itemCfg, ShopConfig? shop,
            IShopContextProvider? provider, int caseTier, string[] items)
        {
            var bonus = new ShopItemConfig
            {
                itemCode = itemCfg.itemCode,
                caseTier = caseTier,
                casePool = items,
                caseOpenSound = itemCfg.caseOpenSound,
                caseTheme = itemCfg.caseTheme,
                caseDuration = itemCfg.caseDuration,
                reelExtraCodes = BonusReelCodes(itemCfg),
                reelCurrencyCodes = new[] { CurrencyReelCode(itemCfg) },
            };
            bool processed = ProcessCasePurchase(player, bonus, shop, provider);
            if (!processed) QuestLog.Warning("system/errors",
                "[ShopNetworkHandler] Bonus drop from '{0}' failed to open, giving runes instead", itemCfg.itemCode);
            return processed;
        }

        /// <summary>
        /// Builds the multi-line bonus-drop tooltip: current and maximum chance, the number of
        /// times opened, pity progress for each pool tier and quality chances for each tier. It
        /// returns null when there are no pools.
        /// </summary>
        private string? BuildBonusDropText(ShopConfig shop, ShopItemConfig cfg, string playerUid, string langCode, IShopContextProvider? provider)
        {
            var b = cfg.bonusDrop;
            if (b?.pools == null || b.pools.Length == 0) return null;

            var lines = new List<string>();

            // Chances are shown as percentages. A chance of 0.2 with a cap of 0.3 is passed as 20
            // and 30. Without a player, the base chance is shown.
            float bonusChance = BonusChance(b, string.IsNullOrEmpty(playerUid) ? 0 : GetBonusMisses(playerUid, shop, cfg));
            float bonusCap = Math.Max(b.maxChance, b.baseChance);
            lines.Add(string.Format(LocalizationUtils.GetL(langCode, "brinevan:shop-bonusdrop-chance"),
                bonusChance * 100f, bonusCap * 100f));

            // The opened count is the purchase count for this item, so it only shows when there is
            // both a player and a provider.
            if (!string.IsNullOrEmpty(playerUid) && provider != null)
                lines.Add(string.Format(LocalizationUtils.GetL(langCode, "brinevan:shop-bonusdrop-opened"),
                    provider.GetPurchaseCount(playerUid, cfg.itemCode)));

            var tiers = b.pools.Where(p => p != null).Select(p => p.caseTier).Distinct();
            var pity = provider?.GetPityProvider();
            EnsureShopPityDefinitions(shop, pity);
            if (pity != null)
            {
                foreach (var tier in tiers)
                {
                    string id = GetPityDefinitionId(shop, tier);
                    // Tiers without a definition or rules are skipped. Each rule shows as "<name>
                    // current/cap", with T<n> used when there is no display key.
                    if (!pity.TryGetDefinition(id, out var def) || def?.rules is not { Count: > 0 }) continue;
                PityCounters? counters = string.IsNullOrEmpty(playerUid) ? null : pity.GetCounters(playerUid, id);
                var parts = def.rules.Where(r => r.opensUntilGuarantee > 0).Select(r =>
                {
                    string name = string.IsNullOrWhiteSpace(r.displayNameKey)
                        ? $"T{r.qualityTierIndex}" : LocalizationUtils.GetL(langCode, r.displayNameKey);
                    int current = counters?.opensSinceQuality.GetValueOrDefault(r.qualityTierIndex, 0) ?? 0;
                    return $"{name} {current}/{r.opensUntilGuarantee}";
                });
                lines.Add(string.Format(LocalizationUtils.GetL(langCode, "brinevan:shop-bonusdrop-pity"),
                    string.Join(" · ", parts)));
                }
            }

            var qKeys = shop?.cases?.qualityNameKeys;
            var caseProgression = provider?.GetCaseProgressionSystem();
            foreach (int tier in tiers)
            {
                int[]? weights = null;
                // Tiers need at least two weights in the shop's case settings. Any other tier gets
                // no quality line.
                if (shop == null || shop.cases?.qualityWeights?.TryGetValue(tier, out weights) != true || weights == null || weights.Length < 2) continue;
                CaseProgressionTierConfig? progCfg = null;
                shop.cases.progression?.TryGetValue(tier, out progCfg);
                // Without a player, chances come from a new CaseProgressionSystem with an empty
                // player id and no tier config. They are meant to show the unboosted rates.
                var effective = (caseProgression != null && !string.IsNullOrEmpty(playerUid))
                    ? caseProgression.GetEffectiveChances(playerUid, shop.shopId, tier, weights, progCfg)
                    : (caseProgression ?? new CaseProgressionSystem()).GetEffectiveChances("", shop.shopId, tier, weights, null);

                var parts = new List<string>();
                for (int i = 0; i < effective.Length; i++)
                {
                    string? keyName = (qKeys != null && i < qKeys.Length) ? qKeys[i] : null;
                    // Unnamed qualities show as Q1, Q2 and so on by position. Values use at most
                    // one decimal place, such as "12.5%".
                    string name = string.IsNullOrWhiteSpace(keyName) ? $"Q{i + 1}" : LocalizationUtils.GetL(langCode, keyName);
                    parts.Add($"{name} {effective[i]:0.#}%");
                }
                lines.Add(string.Format(LocalizationUtils.GetL(langCode, "brinevan:shop-bonusdrop-quality"),
                    string.Join(" · ", parts)));
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// The item's theme wins over the shop's theme, and "void" is the final default.
        /// </summary>
        private static string ResolveCaseTheme(ShopItemConfig itemCfg, ShopConfig? shop)
        {
            if (!string.IsNullOrWhiteSpace(itemCfg?.caseTheme)) return itemCfg.caseTheme!;
            if (!string.IsNullOrWhiteSpace(shop?.caseTheme)) return shop.caseTheme!;
            return "void";
        }

        /// <summary>
        /// Only positive durations count. A result of 0 tells the client to use the theme's default
        /// length.
        /// </summary>
        private static float ResolveCaseDuration(ShopItemConfig itemCfg, ShopConfig? shop)
        {
            if (itemCfg?.caseDuration > 0f) return itemCfg.caseDuration;
            if (shop?.caseDuration > 0f) return shop.caseDuration;
            return 0f; // theme default
        }

        /// <summary>
        /// Returns translated text, unlike GetCurrencyNameKey, which returns a key.
        /// </summary>
        private string GetRuneCurrencyDisplayName(ShopConfig? shop, string runeId, string langCode)
        {
            var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(rc => string.Equals(rc?.runeId, runeId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(runeCurrency?.nameKey))
            {
                // Rune currency names try the shop's name key, then the
                // "melnevio:rune-<id>-currency" key, then the raw rune id. A lookup that returns the
                // key itself counts as untranslated.
                var translated = LocalizationUtils.GetL(langCode, runeCurrency.nameKey!) ?? LocalizationUtils.GetSafe(runeCurrency.nameKey!);
                if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, runeCurrency.nameKey, System.StringComparison.OrdinalIgnoreCase))
                    return translated;
            }
            string nestedKey = $"melnevio:rune-{runeId}-currency";
            var nested = LocalizationUtils.GetL(langCode, nestedKey) ?? LocalizationUtils.GetSafe(nestedKey);
            if (!string.IsNullOrWhiteSpace(nested) && !string.Equals(nested, nestedKey, System.StringComparison.OrdinalIgnoreCase))
                return nested;
            return runeId;
        }

        private string GetRuneCurrencyColor(ShopConfig? shop, string runeId, RuneDef runeDef)
        {
            var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(rc => string.Equals(rc?.runeId, runeId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(runeCurrency?.color))
                return runeCurrency!.color!;

            // The rune's colour channels are scaled from 0–1 to 0–255, clamped and written as hex.
            // For example, (1.0, 0.5, 0.0) gives 255, 127 and 0, which is "#FF7F00".
            var runeColor = RuneCurrencyRenderer.GetRuneColor(runeDef, runeDef?.Attunement);
            int r = System.Math.Clamp((int)(runeColor.R * 255d), 0, 255);
            int g = System.Math.Clamp((int)(runeColor.G * 255d), 0, 255);
            int b = System.Math.Clamp((int)(runeColor.B * 255d), 0, 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Builds the parallel currency arrays. Keys start with the shop currency, then each
        /// distinct item cost currency in item order, then "rune:&lt;id&gt;" for each configured
        /// rune currency. Rune balances come from the rune system's unlocked state, and all others
        /// from the provider.
        /// </summary>
        private (string[] Keys, int[] Amounts, string[] NameKeys, string[] Colors) BuildCurrencyData(ShopConfig shop, IServerPlayer player, IShopContextProvider provider)
        {
            var currencyKeys = new List<string> { shop.currency };
            if (shop.items != null)
            {
                foreach (var it in shop.items)
                {
                    if (it == null) continue;
                    if (!string.IsNullOrWhiteSpace(it.costCurrency) &&
                        !currencyKeys.Any(k => string.Equals(k, it.costCurrency, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Duplicate checks are case-insensitive, so "Shards" and "shards" give a
                        // single entry.
                        currencyKeys.Add(it.costCurrency!);
                    }
                }
            }
            if (shop.runeCurrencies != null)
            {
                foreach (var r in shop.runeCurrencies)
                {
                    if (r == null || string.IsNullOrWhiteSpace(r.runeId)) continue;
                    string key = "rune:" + r.runeId;
                    if (!currencyKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase)))
                        currencyKeys.Add(key);
                }
            }

            string langCode = player?.LanguageCode ?? Lang.CurrentLocale ?? "en";
            var localization = shop.localization ?? new ShopLocalizationConfig();

            int count = currencyKeys.Count;
            int[] amounts = new int[count];
            string[] nameKeys = new string[count];
            string[] colors = new string[count];

            var runeSystem = sapi?.ModLoader?.GetModSystem<RuneSystem>(true);

            for (int i = 0; i < count; i++)
            {
                string key = currencyKeys[i];
                if (key.StartsWith("rune:", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(5) removes the five-character "rune:" prefix to get the rune id.
                    string runeId = key.Substring(5);
                    amounts[i] = runeSystem?.GetPlayerState(player!)?.Unlocked?.GetCurrency(runeId) ?? 0;
                }
                else
                {
                    amounts[i] = provider?.GetCurrency(player!.PlayerUID, key) ?? 0;
                }
                nameKeys[i] = GetCurrencyNameKey(shop, localization, key, langCode);
                colors[i] = GetCurrencyColor(shop, localization, key);
            }

            return (currencyKeys.ToArray(), amounts, nameKeys, colors);
        }

        /// <summary>
        /// Returns a language key, not text, because the client translates it. For runes, the
        /// shop's name key comes first, then the "-currency" key if it translates, then the "-name"
        /// key. For other currencies, the per-key map comes first, then the shop currency name for
        /// the main currency, then "&lt;currency&gt;-name".
        /// </summary>
        private static string GetCurrencyNameKey(ShopConfig? shop, ShopLocalizationConfig loc, string currencyKey, string langCode)
        {
            if (currencyKey.StartsWith("rune:", StringComparison.OrdinalIgnoreCase))
            {
                string runeId = currencyKey.Substring(5);
                var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(r => string.Equals(r?.runeId, runeId, StringComparison.OrdinalIgnoreCase));
                if (runeCurrency != null && !string.IsNullOrWhiteSpace(runeCurrency.nameKey))
                    return runeCurrency.nameKey;
                string nestedKey = $"melnevio:rune-{runeId}-currency";
                string nested = LocalizationUtils.GetFromNested(nestedKey, langCode) ?? LocalizationUtils.GetL(langCode, nestedKey);
                if (!string.IsNullOrWhiteSpace(nested) && !string.Equals(nested, nestedKey, System.StringComparison.OrdinalIgnoreCase))
                    return nestedKey;
                return "melnevio:rune-" + runeId + "-name";
            }

            if (loc?.currencyNames != null && loc.currencyNames.TryGetValue(currencyKey, out var nameKey) && !string.IsNullOrWhiteSpace(nameKey))
            {
                return nameKey;
            }

            if (string.Equals(currencyKey, shop?.currency, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(loc?.currencyName))
            {
                return loc!.currencyName!;
            }

            string key = currencyKey + "-name";
            string translated = LocalizationUtils.GetFromNested(key, langCode) ?? LocalizationUtils.GetL(langCode, key);
            if (!string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, System.StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }

            return currencyKey + "-name";
        }

        /// <summary>
        /// For runes, the colour comes from the shop's rune entry or the default. For other
        /// currencies, the per-key map comes first, then the shop colour for the main currency,
        /// then a "&lt;currency&gt;-color" language entry if it starts with "#", and finally the
        /// default colour.
        /// </summary>
        private static string GetCurrencyColor(ShopConfig? shop, ShopLocalizationConfig loc, string currencyKey)
        {
            if (currencyKey.StartsWith("rune:", StringComparison.OrdinalIgnoreCase))
            {
                string runeId = currencyKey.Substring(5);
                var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(r => string.Equals(r?.runeId, runeId, StringComparison.OrdinalIgnoreCase));
                if (runeCurrency != null && !string.IsNullOrWhiteSpace(runeCurrency.color))
                    return runeCurrency.color!;
                return loc?.currencyColor ?? "#E8D8A5";
            }

            if (loc?.currencyColors != null && loc.currencyColors.TryGetValue(currencyKey, out var colorValue) && !string.IsNullOrWhiteSpace(colorValue))
            {
                return colorValue;
            }

            if (string.Equals(currencyKey, shop?.currency, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(loc?.currencyColor))
            {
                return loc!.currencyColor!;
            }

            string key = currencyKey + "-color";
            string translated = LocalizationUtils.GetFromNested(key, Lang.CurrentLocale ?? "en") ?? LocalizationUtils.GetL(Lang.CurrentLocale ?? "en", key);
            if (!string.IsNullOrWhiteSpace(translated) && translated.StartsWith("#", StringComparison.Ordinal))
            {
                return translated;
            }

            return loc?.currencyColor ?? "#E8D8A5";
        }

        /// <summary>
        /// Returns the same item list SendShopToPlayer would send, for callers outside the network
        /// path. It returns an empty list when the provider, shop or player id is missing.
        /// </summary>
        public List<ShopItemData> BuildShopItemsForMessage(string shopId, string playerUid)
        {
            var p = ResolveProvider(shopId);
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid) || p == null) return new List<ShopItemData>();

            var shop = shopSystem?.GetShop(shopId);
            if (shop == null) return new List<ShopItemData>();

            int reputation = p.GetReputation(playerUid);
            int totalKillCount = p.GetTotalKillCount(playerUid);
            var items = BuildShopItems(shop, reputation, playerUid, totalKillCount, p);
            return items != null && items.Length > 0 ? new List<ShopItemData>(items) : new List<ShopItemData>();
        }

        /// <summary>
        /// Balance of the shop's main currency only. It is 0 when anything needed is missing.
        /// </summary>
        public int GetCurrencyForShop(string shopId, string playerUid)
        {
            var p = ResolveProvider(shopId);
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid) || p == null) return 0;

            var shop = shopSystem?.GetShop(shopId);
            if (shop == null) return 0;

            return p.GetCurrency(playerUid, shop.currency);
        }

        public (string[] Keys, int[] Amounts, string[] NameKeys, string[] Colors) GetCurrencyDataForShop(string shopId, string playerUid)
        {
            var p = ResolveProvider(shopId);
            var shop = shopSystem?.GetShop(shopId);
            if (sapi == null || string.IsNullOrWhiteSpace(playerUid) || p == null || shop == null)
            {
                return (Array.Empty<string>(), Array.Empty<int>(), Array.Empty<string>(), Array.Empty<string>());
            }
            // The player is looked up among online players and may be null. Rune balances then
            // come out as 0, because the rune-system lookup is skipped.
            var player = QuestOnlinePlayers.GetByUid(playerUid);
            return BuildCurrencyData(shop, player!, p);
        }

        public string GetShopCurrencyName(string shopId)
        {
            var shop = shopSystem?.GetShop(shopId);
            return shop?.localization?.currencyName ?? "";
        }

        /// <summary>
        /// This default colour is separate from the "#E8D8A5" fallback used inside
        /// GetCurrencyColor.
        /// </summary>
        public string GetShopCurrencyColor(string shopId)
        {
            var shop = shopSystem?.GetShop(shopId);
            return shop?.localization?.currencyColor ?? "#A78BFA";
        }

        public ShopConfig? GetShopConfig(string shopId) => shopSystem?.GetShop(shopId);

        /// <summary>
        /// Build the reward-name list for a rune case, including a dynamic rune name entry
        /// followed by the common/extra items from the bonus drop pool.
        /// </summary>
        private string[] BuildRuneCaseRewardNames(ShopItemConfig cfg, ShopConfig? shop, string langCode)
        {
            var names = new List<string>();

            var rc = cfg.runeCurrency!;
            // Dynamic rune name
            var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(
                c => string.Equals(c?.runeId, rc.runeId, StringComparison.OrdinalIgnoreCase));
            string? keyCurrency = runeCurrency?.nameKey;
            // The shop's rune name key comes first, then the rune's "-currency" key, then the raw
            // rune id.
            string currencyDisplay = ResolveL(langCode, keyCurrency)
                ?? ResolveL(langCode, $"melnevio:rune-{rc.runeId}-currency")
                ?? rc.runeId;
            // A fixed amount shows as "5 <name>", and a range uses an en dash, as in "5–10
            // <name>".
            names.Add(rc.minAmount == rc.maxAmount
                ? $"{rc.minAmount} {currencyDisplay}"
                : $"{rc.minAmount}–{rc.maxAmount} {currencyDisplay}");

            // Bonus pool items
            var bonus = cfg.bonusDrop;
            // Bonus pool items and then rare items are added once each, compared
            // case-insensitively against entries already in the list.
            if (bonus?.pools != null)
            {
                foreach (var pool in bonus.pools)
                {
                    if (pool?.items == null) continue;
                    foreach (var code in pool.items)
                    {
                        if (!string.IsNullOrWhiteSpace(code) && !names.Contains(code, StringComparer.OrdinalIgnoreCase))
                            names.Add(code);
                    }
                }
            }
            if (bonus?.rare != null)
            {
                foreach (var r in bonus.rare)
                {
                    if (!string.IsNullOrWhiteSpace(r?.item) && !names.Contains(r.item, StringComparer.OrdinalIgnoreCase))
                        names.Add(r.item);
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// Shows up to three units, largest first, keeping a zero middle unit so the units stay
        /// contiguous. 90,061 seconds gives "1d 1h 1m", 3,605 gives "1h 0m" and 45 gives "45s".
        /// Unit suffixes come from language keys, with d, h, m and s as fallbacks.
        /// </summary>
        private static string FormatDuration(int totalSeconds, string langCode)
        {
            if (totalSeconds <= 0) return "0" + (ResolveL(langCode, "brinevan:time-second") ?? "s");
            var sb = new System.Text.StringBuilder();
            int days = totalSeconds / 86400;
            int hours = (totalSeconds % 86400) / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;

            string dayCode = ResolveL(langCode, "brinevan:time-day") ?? "d";
            string hourCode = ResolveL(langCode, "brinevan:time-hour") ?? "h";
            string minCode = ResolveL(langCode, "brinevan:time-minute") ?? "m";
            string secCode = ResolveL(langCode, "brinevan:time-second") ?? "s";

            if (days > 0) sb.Append($"{days}{dayCode} ");
            if (hours > 0 || (days > 0 && minutes > 0)) sb.Append($"{hours}{hourCode} ");
            if (minutes > 0 || (hours > 0 && seconds > 0)) sb.Append($"{minutes}{minCode} ");
            if (days == 0 && hours == 0 && minutes == 0) sb.Append($"{seconds}{secCode}");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Fills placeholders in a lore template. Rune cases get the currency name as {0} and the
        /// rune core name as {1}. Random-tier cases get the highest tier number as {0} and an empty
        /// {1}. Other items return the lore unchanged.
        /// </summary>
        private static string FormatLore(string lore, ShopItemConfig cfg, ShopConfig? shop, string langCode)
        {
            if (string.IsNullOrWhiteSpace(lore)) return lore;

            var argsList = new List<string>();

            if (cfg.runeCurrency != null && !string.IsNullOrWhiteSpace(cfg.runeCurrency.runeId))
            {
                // for rune cases: {0} is the currency name, {1} is the rune core name
                var runeCurrency = shop?.runeCurrencies?.FirstOrDefault(rc => string.Equals(rc?.runeId, cfg.runeCurrency.runeId, StringComparison.OrdinalIgnoreCase));
                string? keyCurrency = runeCurrency?.nameKey;
                string currencyName = ResolveL(langCode, keyCurrency) 
                                    ?? ResolveL(langCode, $"melnevio:rune-{cfg.runeCurrency.runeId}-currency") 
                                    ?? cfg.runeCurrency.runeId;
                string coreName = ResolveL(langCode, $"melnevio:rune-{cfg.runeCurrency.runeId}-name") ?? cfg.runeCurrency.runeId;
                argsList.Add(currencyName);
                argsList.Add(coreName);
            }
            else if (cfg.randomCaseTiers != null && cfg.randomCaseTiers.Length > 0)
            {
                // highest tier number
                int highestTier = 0;
                foreach (var t in cfg.randomCaseTiers)
                {
                    if (t != null && t.caseTier > highestTier) highestTier = t.caseTier;
                }
                argsList.Add(highestTier > 0 ? highestTier.ToString() : "");
                argsList.Add(string.Empty);
            }

            if (argsList.Count == 0) return lore;
            try
            {
                // A template with placeholders beyond the two supplied throws FormatException, and
                // the raw lore is returned instead.
                return string.Format(lore, argsList.ToArray());
            }
            catch (FormatException)
            {
                return lore;
            }
        }
    }
}
