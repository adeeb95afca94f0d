/*
 * Runs the server and client sides of a shop channel: the server sends a player a priced,
 * lock-annotated snapshot of a shop, and the client sends back buy or survey requests.
 * OpenShopForPlayer records which shop and shopkeeper entity each player has open,
 * BuildOpenMessage prices every entry and predicts its lock state, and OnBuyRequest resolves the
 * shop again, rechecks range, survey and gates, takes currency, grants the reward and re-sends the
 * snapshot through Refresh. Purchase counts, restock cycles, cooldown timestamps and land-claim
 * bonuses persist in the player entity's watched attributes. The two session dictionaries are the
 * only in-memory state, and they are cleared when a player leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using ArcanumLib.Localization;

namespace VsQuest.Systems.PrivateShop
{
    /// <summary>
    /// Network channel for the admin private shop system. Server↔client wire:
    /// - Client → Server: <see cref="BuyPrivateShopItemMessage"/>
    /// - Server → Client: <see cref="OpenPrivateShopMessage"/>
    /// Server-side session tracking remembers which shop each player currently has
    /// open so the buy handler can resolve the right config regardless of trader.
    /// </summary>
    public class PrivateShopNetworkHandler
    {
        /// <summary>
        /// The client and server must register this same name, and both registrations below list
        /// the same three message types in the same order so that both sides give each type the
        /// same wire id.
        /// </summary>
        public const string ChannelName = "brinevan:privateshop";

        /// <summary>
        /// Assigned only by RegisterServer, so it is null on a client-only instance, and the public
        /// server entry points return early in that case.
        /// </summary>
        private ICoreServerAPI sapi;
        private PrivateShopSystem system;
        /// <summary>
        /// Resolved lazily through QuestSystemCache the first time a quest gate, reward action or
        /// survey needs it, then reused for later calls.
        /// </summary>
        private QuestSystem questSystem;

        /// <summary>Maximum block distance a player may be from the shopkeeper entity to buy.</summary>
        private const double ShopBuyMaxDistance = 16.0; // matches trading range

        /// <summary>
        /// PlayerUID to shop id, matched case-insensitively. OpenShopForPlayer writes it,
        /// ResolveShopForPlayer reads it, and OnPlayerLeave clears it, so a buy request is resolved
        /// against the last shop the server itself opened for that player.
        /// </summary>
        private readonly Dictionary<string, string> openShopByPlayer
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// PlayerUID to shopkeeper entity id, kept in step with openShopByPlayer.
        /// IsShopkeeperInRange prefers this value over the id inside the client packet.
        /// </summary>
        private readonly Dictionary<string, long> openShopEntityByPlayer
            = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised after a successful purchase. Args: (player, shopId, itemId, costAmount).</summary>
        public event Action<IServerPlayer, string, string, int> OnPurchaseCompleted;

        // -------------------------------------------------------------- SERVER

        public void RegisterServer(ICoreServerAPI sapi, PrivateShopSystem system)
        {
            // Both references must be set before the channel handlers can fire, because every
            // handler returns early when either one is null.
            this.sapi = sapi;
            this.system = system;

            // Only the server handles buy and survey requests, and the open message flows the
            // other way, so it has no server handler.
            sapi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<OpenPrivateShopMessage>()
                .RegisterMessageType<BuyPrivateShopItemMessage>()
                .RegisterMessageType<StartPrivateShopSurveyMessage>()
                .SetMessageHandler<BuyPrivateShopItemMessage>(OnBuyRequest)
                .SetMessageHandler<StartPrivateShopSurveyMessage>(OnSurveyRequest);

            // Drop cached shop context when a player leaves to avoid unbounded
            // memory growth on long-running servers with high player turnover.
            sapi.Event.PlayerLeave += OnPlayerLeave;
        }

        /// <summary>
        /// Uses the same UID key as the writes in OpenShopForPlayer, so a returning player starts
        /// with no cached session and is resolved through the entity fallback until a shop is
        /// opened again.
        /// </summary>
        private void OnPlayerLeave(IServerPlayer player)
        {
            // A player without a UID has no entry to remove, and Dictionary.Remove would throw on
            // a null key.
            if (player?.PlayerUID == null) return;
            openShopByPlayer.Remove(player.PlayerUID);
            openShopEntityByPlayer.Remove(player.PlayerUID);
        }

        /// <summary>
        /// The client only receives open snapshots and passes each one to the GUI. Buy and survey
        /// messages are registered here only to keep the type ids aligned with the server.
        /// </summary>
        public void RegisterClient(ICoreClientAPI capi)
        {
            capi.Network.RegisterChannel(ChannelName)
                .RegisterMessageType<OpenPrivateShopMessage>()
                .RegisterMessageType<BuyPrivateShopItemMessage>()
                .RegisterMessageType<StartPrivateShopSurveyMessage>()
                .SetMessageHandler<OpenPrivateShopMessage>(msg => PrivateShopGui.ShowFromMessage(msg, capi));
        }

        /// <summary>Server-side: send the open-shop packet to a player when their trader opens this shop.</summary>
        public void OpenShopForPlayer(IServerPlayer player, string shopId, long shopkeeperEntityId)
        {
            // Fails silently before server registration, so the session is never recorded for a
            // shop that cannot be sent.
            if (player == null || sapi == null || system == null) return;

            var cfg = system.Get(shopId);
            // An unknown id leaves any previous session for this player unchanged and sends
            // nothing.
            if (cfg == null)
            {
                QuestLog.Warning("system/errors", "[privateshop] OpenShop: no shop with id '{0}'", shopId);
                return;
            }

            // Recorded before the packet is sent, so a buy that arrives right after the GUI
            // renders already resolves to this shop and this shopkeeper.
            openShopByPlayer[player.PlayerUID] = shopId;
            openShopEntityByPlayer[player.PlayerUID] = shopkeeperEntityId;

            var msg = BuildOpenMessage(cfg, player, shopkeeperEntityId);
            sapi.Network.GetChannel(ChannelName).SendPacket(msg, player);
        }

        /// <summary>
        /// Builds the full snapshot from live server state on each call. OpenShopForPlayer and
        /// Refresh both use it, so the GUI always shows server-computed prices, lock reasons and
        /// counters rather than values kept by the client.
        /// </summary>
        private OpenPrivateShopMessage BuildOpenMessage(PrivateShopConfig cfg, IServerPlayer player, long shopkeeperEntityId)
        {
            // Counted once here and passed to EvaluateItemLock for every item, so all items are
            // judged against the same currency total.
            int held = system.CountInInventory(player, cfg.currencyItemCode);
            bool surveyPassed = system.HasPassedSurvey(cfg, player);
            // The percentage is clamped to 0..100 by GetDiscountPercent and is shared by every
            // item and custom entry in this snapshot.
            int discountPct = GetDiscountPercent(cfg, player);

            // ServerData values take priority, and the watched attributes are used only when
            // ServerData is absent. ApplyPurchase and HandleCustomBuy write both stores, which
            // keeps them in agreement.
            int currentAllowance = player.ServerData?.ExtraLandClaimAllowance
                                   ?? (player.Entity?.WatchedAttributes?.GetInt("landclaimallowance", 0) ?? 0);
            int currentMaxAreas  = player.ServerData?.ExtraLandClaimAreas
                                   ?? (player.Entity?.WatchedAttributes?.GetInt("landclaimmaxareas", 0) ?? 0);

            // The capacity is only a size hint. Null entries are skipped, so the list can end up
            // shorter than cfg.items.
            var itemData = new List<PrivateShopItemData>(cfg.items?.Count ?? 0);
            if (cfg.items != null)
            {
                foreach (var item in cfg.items)
                {
                    if (item == null) continue;

                    // The item price first switches to discountItem.discountedCost when the player
                    // holds the discount item, and then the percentage applies. For example, cost
                    // 50 with a held discount item priced 30 and 10 percent off gives ceil(30 *
                    // 0.9) = 27.
                    int baseCost = GetDiscountedBaseCost(item, player);
                    int cost     = ApplyDiscount(baseCost, discountPct); // GUI sees discounted cost so the displayed price is the real one

                    // Predict whether the buy would fail server-side for display-purposes only.
                    var (isLocked, lockReason) = EvaluateItemLock(cfg, item, player, surveyPassed, held, cost);
                    // Passing restockHours makes an expired restock cycle read as zero purchases,
                    // so an item that sold out last cycle shows as available again.
                    int purchaseCount = GetPurchaseCount(player, cfg.id, item.id, item.restockHours);
                    // maxPurchases of 0 or less means unlimited, so such an item is never marked
                    // owned.
                    bool isOwned = item.maxPurchases > 0 && purchaseCount >= item.maxPurchases;

                    // A sold-out item overrides any other lock reason with the sold-out key, and
                    // the icon falls back to the currency item code when none is configured.
                    itemData.Add(new PrivateShopItemData
                    {
                        ItemId = item.id,
                        TitleLangKey = item.titleLangKey,
                        SubtitleLangKey = item.subtitleLangKey,
                        IconItemCode = string.IsNullOrWhiteSpace(item.iconItemCode)
                            ? cfg.currencyItemCode
                            : item.iconItemCode,
                        IconUcontents = item.iconUcontents ?? ExtractUcontentsFromRewards(item.rewards),
                        Quantity = item.quantity ?? ExtractQuantityFromRewards(item.rewards),
                        Cost = cost,
                        IsLocked = isLocked || isOwned,
                        IsOwned = isOwned,
                        LockReasonLangKey = isOwned ? "brinevan:privateshop-locked-soldout" : lockReason,
                        Category = item.category,
                        MaxPurchases = item.maxPurchases,
                        PurchasesMade = purchaseCount,
                        ConfirmBeforeBuy = item.confirmBeforeBuy,
                        TooltipLangKey = item.tooltipLangKey,
                        RestockHours = item.restockHours,
                        CycleStartTotalHours = GetCycleStartTime(player, cfg.id, item.id),
                        CooldownHours = item.cooldownHours,
                        LastBuyTotalHours = GetLastPurchaseTime(player, cfg.id, item.id),
                        RequiredItemCode = item.requiredItem?.code,
                        RequiredItemAmount = item.requiredItem?.amount ?? 0
                    });
                }
            }

            // Stays null rather than empty when the shop defines no categories, and null category
            // entries are dropped.
            List<ShopCategoryData> categoryData = null;
            if (cfg.categories != null && cfg.categories.Count > 0)
            {
                categoryData = new List<ShopCategoryData>(cfg.categories.Count);
                foreach (var cat in cfg.categories)
                {
                    if (cat == null) continue;
                    categoryData.Add(new ShopCategoryData
                    {
                        Id = cat.id,
                        TitleLangKey = cat.titleLangKey
                    });
                }
            }

            // SurveyQuizId is normalised to null when blank so that the client can test a single
            // condition, and the three custom sections are converted with ToData, which clamps
            // their numbers.
            return new OpenPrivateShopMessage
            {
                ShopkeeperEntityId = shopkeeperEntityId,
                TitleLangKey = cfg.titleLangKey,
                CurrencyItemCode = cfg.currencyItemCode,
                CurrencyHeld = held,
                CurrentAllowance = currentAllowance,
                CurrentMaxAreas = currentMaxAreas,
                SurveyPassed = surveyPassed,
                SurveyQuizId = string.IsNullOrWhiteSpace(cfg.surveyQuizId) ? null : cfg.surveyQuizId,
                Items = itemData,
                CustomAllowance = ToData(cfg.customAllowance),
                CustomMaxAreas = ToData(cfg.customMaxAreas),
                CustomItems = cfg.customItems?.Select(ToData).ToList(),
                Categories = categoryData,
                DiscountPercent = discountPct
            };
        }

        /// <summary>
        /// Checks run in this order: shop resolution, shopkeeper range, survey, the two land-claim
        /// custom entries, generic custom exchanges, and finally regular items. Because custom ids
        /// are matched first, a regular item that shares an id with a custom entry can never be
        /// bought.
        /// </summary>
        private void OnBuyRequest(IServerPlayer player, BuyPrivateShopItemMessage msg)
        {
            if (player == null || msg == null || sapi == null || system == null) return;

            // The shop comes from the server session or from the shopkeeper entity, never from a
            // shop id in the packet. An unresolvable shop is dropped without notifying the player.
            var cfg = ResolveShopForPlayer(player, msg.ShopkeeperEntityId);
            if (cfg == null) return;

            // Range check: shopkeeper entity must be alive and within reasonable range of the player.
            if (!IsShopkeeperInRange(player, msg.ShopkeeperEntityId))
            {
                QuestLog.Warning("players/player-rewards", "[privateshop] Rejected buy by '{0}': shopkeeper entity {1} is missing, dead or out of range.", player.PlayerName, msg.ShopkeeperEntityId);
                return;
            }

            // The survey is enforced here for every purchase path, including custom entries, which
            // is why CheckGates does not repeat it.
            if (!system.HasPassedSurvey(cfg, player))
            {
                Notify(player, "brinevan:privateshop-error-survey");
                return;
            }

            // Handle custom buttons BEFORE the normal items lookup.
            if (cfg.customAllowance != null
                && string.Equals(cfg.customAllowance.id, msg.ItemId, StringComparison.OrdinalIgnoreCase))
            {
                // Custom buttons refresh the GUI whether the purchase succeeded or failed, because
                // HandleCustomBuy reports its own errors and never returns a status.
                HandleCustomBuy(player, cfg, cfg.customAllowance, msg.Quantity, applyAllowance: true);
                Refresh(cfg, player, msg.ShopkeeperEntityId);
                return;
            }

            if (cfg.customMaxAreas != null
                && string.Equals(cfg.customMaxAreas.id, msg.ItemId, StringComparison.OrdinalIgnoreCase))
            {
                HandleCustomBuy(player, cfg, cfg.customMaxAreas, msg.Quantity, applyAllowance: false);
                Refresh(cfg, player, msg.ShopkeeperEntityId);
                return;
            }

            // Generic custom item exchange (e.g. iron -> sword)
            if (cfg.customItems != null)
            {
                // The first non-null entry with a matching id wins, so duplicate ids after the
                // first are unreachable.
                var entry = cfg.customItems.FirstOrDefault(e => e != null && string.Equals(e.id, msg.ItemId, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    HandleCustomItemExchange(player, cfg, entry, msg.Quantity);
                    Refresh(cfg, player, msg.ShopkeeperEntityId);
                    return;
                }
            }

            var item = FindItem(cfg, msg.ItemId);
            if (item == null)
            {
                Notify(player, "brinevan:privateshop-error-unknown-item");
                return;
            }

            // Recomputed from server state using the same three steps as BuildOpenMessage, so the
            // price charged matches the price the GUI showed unless inventory or attributes
            // changed in between.
            int discountPct = GetDiscountPercent(cfg, player);
            int baseCost = GetDiscountedBaseCost(item, player);
            int effectiveCost = ApplyDiscount(baseCost, discountPct); // same pricing as the GUI

            // Returns the lang key of the first failing gate, or null. A failure triggers a
            // refresh so that a GUI that showed the item as buyable now shows why it is locked.
            string gateReason = CheckGates(cfg, item, player, effectiveCost);
            if (gateReason != null)
            {
                Notify(player, gateReason);
                Refresh(cfg, player, msg.ShopkeeperEntityId); // re-render so the GUI shows the new lock state
                return;
            }

            // Currency is removed before the discount item and before the reward is granted. If
            // removal fails, nothing else has changed and no refresh is sent.
            if (!system.TakeFromInventory(player, cfg.currencyItemCode, effectiveCost))
            {
                Notify(player, "brinevan:privateshop-error-currency");
                return;
            }

            // Discount item consumption (only consume on actual successful purchase).
            if (item.discountItem != null
                && item.discountItem.consume
                && HasDiscountItem(item, player))
            {
                system.TakeFromInventory(
                    player,
                    item.discountItem.code,
                    Math.Max(1, item.discountItem.amount),
                    GetDiscountPredicate(item.discountItem));
            }

            // Recorded only for regular items. Custom entries never touch the purchase counters,
            // cooldowns or restock cycles.
            ApplyPurchase(player, cfg, item);
            RecordPurchase(player, cfg.id, item.id, item.restockHours);

            RewardLog.Bought(player, "Private shop", item.id, $"{effectiveCost} {cfg.currencyItemCode}", "shop " + cfg.id);

            // Fire completion event (quest progress)
            try { this.OnPurchaseCompleted?.Invoke(player, cfg.id, item.id, effectiveCost); } catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopNetworkHandler] non-critical operation failed: {0}", ex); }

            // Confirm sound + notify
            PlaySound(player, item.soundAsset);
            string successKey = string.IsNullOrWhiteSpace(item.notifyLangKey)
                ? "brinevan:privateshop-purchase-success"
                : item.notifyLangKey;
            Notify(player, successKey);

            // Refresh the player's open GUI so HeldValue + lock state stay accurate.
            Refresh(cfg, player, msg.ShopkeeperEntityId);
        }

        /// <summary>
        /// Server-side gate for regular items. It returns the lang key of the first failing check
        /// in this order: currency, purchase limit, cooldown, quest, reputation, required item. The
        /// currency failure uses the error key, while the display path uses the locked key.
        /// </summary>
        private string CheckGates(PrivateShopConfig cfg, PrivateShopItem item, IServerPlayer player, int effectiveCost)
        {
            int held = system.CountInInventory(player, cfg.currencyItemCode);
            // For example, holding 8 coins against an effective cost of 9 fails here before any
            // other gate is evaluated.
            if (held < effectiveCost) return "brinevan:privateshop-error-currency";

            // max purchase limit
            if (item.maxPurchases > 0)
            {
                int count = GetPurchaseCount(player, cfg.id, item.id, item.restockHours);
                if (count >= item.maxPurchases) return "brinevan:privateshop-locked-soldout";
            }

            // cooldown
            if (item.cooldownHours > 0)
            {
                // With no recorded purchase the timestamp is 0, so the elapsed time equals the
                // total world hours and the cooldown is effectively over. For example, a 48-hour
                // cooldown with the last buy at 100 and the time now 120 gives 20, which is under
                // 48, so the item is locked.
                double lastBuy = GetLastPurchaseTime(player, cfg.id, item.id);
                double now = sapi.World.Calendar.TotalHours;
                if (now - lastBuy < item.cooldownHours)
                    return "brinevan:privateshop-locked-cooldown";
            }

            if (!string.IsNullOrWhiteSpace(item.requiredQuest))
            {
                // The quest gate is enforced only when the quest system can be resolved. The check
                // itself reads only the watched attribute.
                if (questSystem == null) questSystem = QuestSystemCache.Get(sapi);
                if (questSystem != null)
                {
                    // Completion is tracked through the watched attribute "questcompleted:<questId>".
                    bool isCompleted = player.Entity?.WatchedAttributes?.GetBool("questcompleted:" + item.requiredQuest, false) == true;
                    if (!isCompleted) return "brinevan:privateshop-locked-quest";
                }
            }

            if (item.requiredReputation != null && !string.IsNullOrWhiteSpace(item.requiredReputation.id))
            {
                // If no ReputationSystem is loaded, the reputation gate is skipped entirely.
                var rep = sapi.ModLoader.GetModSystem<ReputationSystem>(true);
                if (rep != null)
                {
                    // A missing scope defaults to "npc", and an unparseable scope also falls back
                    // to the NPC scope instead of failing the gate.
                    if (!rep.TryParseScope(item.requiredReputation.scope ?? "npc", out ReputationScope scope))
                        scope = ReputationScope.Npc;
                    int val = rep.GetReputationValue(player, scope, item.requiredReputation.id);
                    if (val < item.requiredReputation.min)
                        return "brinevan:privateshop-locked-reputation";
                }
            }

            if (item.requiredItem != null && !string.IsNullOrWhiteSpace(item.requiredItem.code))
            {
                int heldAmt = system.CountInInventory(player, item.requiredItem.code);
                // A required amount of 0 or less still demands at least one item. The required
                // item is only checked and is never consumed by the purchase.
                if (heldAmt < Math.Max(1, item.requiredItem.amount))
                    return "brinevan:privateshop-locked-item";
            }

            return null;
        }

        /// <summary>
        /// Display-only version of CheckGates used by BuildOpenMessage. It adds the survey check,
        /// puts currency last, and returns locked-* keys, so a player lacking both a quest and
        /// currency sees the quest reason.
        /// </summary>
        private (bool locked, string reason) EvaluateItemLock(
            PrivateShopConfig cfg, PrivateShopItem item, IServerPlayer player,
            bool surveyPassed, int held, int effectiveCost)
        {
            if (!surveyPassed)
                return (true, "brinevan:privateshop-locked-survey");
            if (item.maxPurchases > 0 && GetPurchaseCount(player, cfg.id, item.id, item.restockHours) >= item.maxPurchases)
                return (true, "brinevan:privateshop-locked-soldout");
            if (item.cooldownHours > 0)
            {
                double lastBuy = GetLastPurchaseTime(player, cfg.id, item.id);
                double now = sapi.World.Calendar.TotalHours;
                if (now - lastBuy < item.cooldownHours)
                    return (true, "brinevan:privateshop-locked-cooldown");
            }

            if (!string.IsNullOrWhiteSpace(item.requiredQuest))
            {
                string watchedKey = "questcompleted:" + item.requiredQuest;
                // Unlike CheckGates, this check does not depend on the quest system being
                // resolved, so the display can show a quest lock that CheckGates would not
                // enforce.
                if (player.Entity?.WatchedAttributes?.GetBool(watchedKey, false) != true)
                    return (true, "brinevan:privateshop-locked-quest");
            }

            if (item.requiredReputation != null && !string.IsNullOrWhiteSpace(item.requiredReputation.id))
            {
                var rep = sapi.ModLoader.GetModSystem<ReputationSystem>(true);
                if (rep != null)
                {
                    if (!rep.TryParseScope(item.requiredReputation.scope ?? "npc", out ReputationScope scope))
                        scope = ReputationScope.Npc;
                    int val = rep.GetReputationValue(player, scope, item.requiredReputation.id);
                    if (val < item.requiredReputation.min)
                        return (true, "brinevan:privateshop-locked-reputation");
                }
            }

            if (item.requiredItem != null && !string.IsNullOrWhiteSpace(item.requiredItem.code))
            {
                int heldAmt = system.CountInInventory(player, item.requiredItem.code);
                if (heldAmt < Math.Max(1, item.requiredItem.amount))
                    return (true, "brinevan:privateshop-locked-item");
            }

            if (held < effectiveCost)
                return (true, "brinevan:privateshop-locked-currency");
            return (false, null);
        }

        /// <summary>
        /// Reward actions take precedence. When an item has any rewards, its addAllowance and
        /// addMaxAreas fields are ignored.
        /// </summary>
        private void ApplyPurchase(IServerPlayer player, PrivateShopConfig cfg, PrivateShopItem item)
        {
            if (item.rewards != null && item.rewards.Count > 0)
            {
                ExecuteRewardActions(player, cfg, item);
                return;
            }

            var watched = player.Entity?.WatchedAttributes;
            // Without a player entity the purchase has already been charged and recorded, but no
            // land-claim bonus is applied.
            if (watched == null) return;

            if (item.addAllowance > 0)
            {
                int currentAllowance = player.ServerData?.ExtraLandClaimAllowance
                                       ?? watched.GetInt("landclaimallowance", 0);
                // Done in long and clamped, so for example a current allowance near int.MaxValue
                // plus a bonus saturates at int.MaxValue instead of wrapping to a negative value.
                int newAllowance = (int)Math.Min((long)int.MaxValue, (long)currentAllowance + item.addAllowance);
                // The watched attribute and ServerData are both written, and MarkPathDirty is
                // needed for the new value to be synchronised to the client.
                watched.SetInt("landclaimallowance", newAllowance);
                watched.MarkPathDirty("landclaimallowance");
                if (player.ServerData != null) player.ServerData.ExtraLandClaimAllowance = newAllowance;
            }

            if (item.addMaxAreas > 0)
            {
                int currentMax = player.ServerData?.ExtraLandClaimAreas
                                 ?? watched.GetInt("landclaimmaxareas", 0);
                int newMax = currentMax + item.addMaxAreas;
                watched.SetInt("landclaimmaxareas", newMax);
                watched.MarkPathDirty("landclaimmaxareas");
                if (player.ServerData != null) player.ServerData.ExtraLandClaimAreas = newMax;
            }
        }

        /// <summary>Execute a list of reward actions using the quest system's registered actions.</summary>
        private void ExecuteRewardActions(IServerPlayer player, PrivateShopConfig cfg, PrivateShopItem item)
        {
            if (questSystem == null) questSystem = QuestSystemCache.Get(sapi);
            if (questSystem == null) return;

            var registry = questSystem.ActionRegistry;
            if (registry == null) return;

            // Actions expect a quest context, so a synthetic one is built with the id
            // "privateshop:<shop>:<item>" and giver 0, letting each shop item appear as its own
            // quest id to the action.
            var context = new QuestAcceptedMessage { questId = "privateshop:" + cfg.id + ":" + item.id, questGiverId = 0 };

            foreach (var reward in item.rewards)
            {
                // Entries without an action name are skipped silently, while names not in the
                // registry are logged and skipped. Both cases leave the remaining rewards running.
                if (reward == null || string.IsNullOrWhiteSpace(reward.action)) continue;

                if (!registry.TryGetValue(reward.action, out IQuestAction actionInstance) || actionInstance == null)
                {
                    QuestLog.Warning("system/errors", "[privateshop] Unknown reward action '{0}' in item '{1}'", reward.action, item.id);
                    continue;
                }

                // ToArray produces a new array, so the placeholder replacement below never alters
                // the configured args that later purchases reuse.
                var actionArgs = (reward.args != null ? reward.args.ToArray() : Array.Empty<string>());
                // Basic placeholder substitution.
                for (int i = 0; i < actionArgs.Length; i++)
                {
                    if (actionArgs[i] != null)
                    {
                        // For example, the arg "msg {player}" becomes "msg " followed by the
                        // buyer's name, and "{playeruid}" becomes their UID.
                        actionArgs[i] = actionArgs[i]
                            .Replace("{player}", player.PlayerName)
                            .Replace("{playeruid}", player.PlayerUID);
                    }
                }

                // Each action runs in its own try, so one throwing action does not stop the later
                // ones. The currency has already been taken by this point.
                try
                {
                    actionInstance.Execute(sapi, context, player, actionArgs);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[privateshop] Reward action '{0}' threw: {1}", reward.action, ex);
                }
            }
        }

        /// <summary>
        /// Sells land-claim allowance or max-area units in a requested quantity. The quantity is
        /// clamped to the entry's range, each unit is priced with the shared discount, and the
        /// total is added to ServerData and the watched attribute in the same way as ApplyPurchase.
        /// </summary>
        private void HandleCustomBuy(IServerPlayer player, PrivateShopConfig cfg, PrivateShopCustomEntry entry,
            int requestedQty, bool applyAllowance)
        {
            // A minQuantity below 1 becomes 1, and a maxQuantity of 0 or less means no upper
            // bound. For example, min 0, max 0 and a request of 0 gives a quantity of 1.
            int minQ = Math.Max(1, entry.minQuantity);
            int maxQ = entry.maxQuantity > 0 ? entry.maxQuantity : int.MaxValue;
            int qty = Math.Max(minQ, Math.Min(maxQ, requestedQty));
            int discountPct = GetDiscountPercent(cfg, player);
            int perUnit = ApplyDiscount(entry.costPerUnit, discountPct); // same pricing as in the item list
            // Multiplied in long and capped at int.MaxValue. For example, a quantity of 3 at 12
            // per unit with 25 percent off gives ceil(12 * 0.75) = 9 per unit, for a total of 27.
            int totalCost = (int)Math.Min((long)int.MaxValue, (long)qty * (long)Math.Max(0, perUnit));
            // A zero total happens only when costPerUnit is 0 or less, and that case is reported
            // as an unknown item rather than given away for free.
            if (totalCost <= 0) { Notify(player, "brinevan:privateshop-error-unknown-item"); return; }

            int held = system.CountInInventory(player, cfg.currencyItemCode);
            // Checked before TakeFromInventory so that the common shortfall gives a currency
            // message without attempting a removal.
            if (held < totalCost)
            {
                Notify(player, "brinevan:privateshop-error-currency");
                return;
            }

            if (!system.TakeFromInventory(player, cfg.currencyItemCode, totalCost))
            {
                Notify(player, "brinevan:privateshop-error-currency");
                return;
            }

            // For example, 3 units of an entry with unitSize 100 grant a bonus of 300, and that
            // granted amount is what the log and the message show.
            int bonus = qty * Math.Max(1, entry.unitSize);
            var watched = player.Entity?.WatchedAttributes;
            // If the entity is missing, the currency has already been taken but no bonus is
            // applied.
            if (watched != null)
            {
                if (applyAllowance)
                {
                    int current = player.ServerData?.ExtraLandClaimAllowance
                                  ?? watched.GetInt("landclaimallowance", 0);
                    int next = (int)Math.Min((long)int.MaxValue, (long)current + bonus);
                    watched.SetInt("landclaimallowance", next);
                    watched.MarkPathDirty("landclaimallowance");
                    if (player.ServerData != null) player.ServerData.ExtraLandClaimAllowance = next;
                }
                else
                {
                    int current = player.ServerData?.ExtraLandClaimAreas
                                  ?? watched.GetInt("landclaimmaxareas", 0);
                    int next = current + bonus;
                    watched.SetInt("landclaimmaxareas", next);
                    watched.MarkPathDirty("landclaimmaxareas");
                    if (player.ServerData != null) player.ServerData.ExtraLandClaimAreas = next;
                }
            }

            RewardLog.Bought(player, "Private shop", entry.id + " x" + bonus, $"{totalCost} {cfg.currencyItemCode}", "shop " + cfg.id);

            // Fire completion event (quest progress for custom allowance buys)
            try { this.OnPurchaseCompleted?.Invoke(player, cfg.id, entry.id, totalCost); } catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopNetworkHandler] non-critical operation failed: {0}", ex); }

            PlaySound(player, entry.soundAsset);
            string key = string.IsNullOrWhiteSpace(entry.notifyLangKey)
                ? "brinevan:privateshop-purchase-success"
                : entry.notifyLangKey;
            // Pass total granted (bonus) and cost so UI can show both sides (parameter index 0 = granted, 1 = cost,
            // matching lang "granted +{0}, cost {1} ..." format).
            string msg = LocalizationUtils.GetSafe(key, bonus, totalCost);
            player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
        }

        /// <summary>
        /// Exchanges input items, an optional extra input and currency for an output item.
        /// Everything is verified first, the output code is resolved, and only then are currency,
        /// input and extra removed in that order, with earlier removals refunded when a later one
        /// fails.
        /// </summary>
        private void HandleCustomItemExchange(IServerPlayer player, PrivateShopConfig cfg, PrivateShopCustomEntry entry,
            int requestedQty)
        {
            if (string.IsNullOrWhiteSpace(entry.inputItemCode) || string.IsNullOrWhiteSpace(entry.outputItemCode))
            {
                Notify(player, "brinevan:privateshop-error-unknown-item");
                return;
            }

            int minQ = Math.Max(1, entry.minQuantity);
            // The quantity is capped at one million even when maxQuantity is larger or unset,
            // which limits how large the input products below can grow.
            int maxQ = Math.Min(entry.maxQuantity > 0 ? entry.maxQuantity : 1000000, 1000000);
            int qty = Math.Max(minQ, Math.Min(maxQ, requestedQty));
            // For example, a quantity of 5 with unitSize 4 needs 20 inputs, and with
            // extraInputPerUnit 2 it needs 10 extra items. A product above int.MaxValue is
            // rejected before the narrowing casts.
            long inputNeededL = (long)qty * (long)Math.Max(1, entry.unitSize);   // compute full product first
            long extraNeededL = string.IsNullOrWhiteSpace(entry.extraInputItemCode)
                ? 0L
                : (long)qty * (long)Math.Max(1, entry.extraInputPerUnit);        // as long until overflow check completes
            if (inputNeededL > int.MaxValue || extraNeededL > int.MaxValue) { Notify(player, "brinevan:privateshop-error-item"); return; }
            int inputNeeded = (int)inputNeededL;
            int extraNeeded = (int)extraNeededL;

            int discountPct = GetDiscountPercent(cfg, player);
            int perUnitCost = ApplyDiscount(entry.costPerUnit, discountPct);
            int totalCost = (int)Math.Min((long)int.MaxValue, (long)qty * (long)Math.Max(0, perUnitCost));

            int haveInput = system.CountInInventory(player, entry.inputItemCode);
            if (haveInput < inputNeeded)
            {
                Notify(player, "brinevan:privateshop-error-item");
                return;
            }

            if (extraNeeded > 0)
            {
                int haveExtra = system.CountInInventory(player, entry.extraInputItemCode);
                if (haveExtra < extraNeeded)
                {
                    Notify(player, "brinevan:privateshop-error-item");
                    return;
                }
            }

            // A total cost of 0 means the exchange needs no currency, so both the balance check
            // and the removal are skipped.
            if (totalCost > 0)
            {
                int held = system.CountInInventory(player, cfg.currencyItemCode);
                if (held < totalCost)
                {
                    Notify(player, "brinevan:privateshop-error-currency");
                    return;
                }
            }

            // The code is looked up as an item first and then as a block. This happens before
            // anything is removed, so an unresolvable output costs the player nothing.
            var outputObj = (CollectibleObject)sapi.World.GetItem(new AssetLocation(entry.outputItemCode))
                          ?? sapi.World.GetBlock(new AssetLocation(entry.outputItemCode));
            if (outputObj == null)
            {
                Notify(player, "brinevan:privateshop-error-unknown-item");
                return;
            }

            // Remove inputs / currency
            if (totalCost > 0 && !system.TakeFromInventory(player, cfg.currencyItemCode, totalCost))
            {
                Notify(player, "brinevan:privateshop-error-currency");
                return;
            }

            // Failure here gives back only the currency already taken. The step below refunds both
            // inputs and currency, reversing the removals in order.
            if (!system.TakeFromInventory(player, entry.inputItemCode, inputNeeded))
            {
                RefundItems(player, cfg.currencyItemCode, totalCost);
                Notify(player, "brinevan:privateshop-error-item");
                return;
            }

            if (extraNeeded > 0 && !system.TakeFromInventory(player, entry.extraInputItemCode, extraNeeded))
            {
                RefundItems(player, entry.inputItemCode, inputNeeded);
                RefundItems(player, cfg.currencyItemCode, totalCost);
                Notify(player, "brinevan:privateshop-error-item");
                return;
            }

            // Grant output
            long outCountL = (long)qty * (long)(entry.outputPerUnit > 0 ? entry.outputPerUnit : Math.Max(1, entry.unitSize));
            int outCount = outCountL > int.MaxValue ? int.MaxValue : (int)outCountL;
            var stack = new ItemStack(outputObj, outCount);
            // Whatever does not fit in the inventory is dropped as an item entity at the player's
            // position.
            if (!player.InventoryManager.TryGiveItemstack(stack, false))
                sapi.World.SpawnItemEntity(stack, player.Entity?.Pos?.XYZ);

            RewardLog.Bought(player, "Private shop", entry.id + " x" + outCount, $"{totalCost} {cfg.currencyItemCode}", "shop " + cfg.id);

            // Fire completion event (quest progress for custom item exchanges)
            try { this.OnPurchaseCompleted?.Invoke(player, cfg.id, entry.id, totalCost); } catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopNetworkHandler] non-critical operation failed: {0}", ex); }
            PlaySound(player, entry.soundAsset);

            string key = string.IsNullOrWhiteSpace(entry.notifyLangKey)
                ? "brinevan:privateshop-purchase-success"
                : entry.notifyLangKey;
            // Lang arguments: {0} input amount, {1} output count, {2} extra amount (0 when
            // unused), {3} currency cost.
            string msg = LocalizationUtils.GetSafe(key, inputNeeded, outCount, extraNeeded, totalCost);
            player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
        }

        /// <summary>
        /// Gives back a count of an item or block code and drops any overflow at the player. Zero
        /// counts and blank codes are ignored, so it can be called unconditionally with a cost of
        /// 0.
        /// </summary>
        private void RefundItems(IServerPlayer player, string itemCode, int count)
        {
            if (count <= 0 || string.IsNullOrWhiteSpace(itemCode)) return;
            try
            {
                var obj = (CollectibleObject)sapi.World.GetItem(new AssetLocation(itemCode))
                         ?? sapi.World.GetBlock(new AssetLocation(itemCode));
                if (obj == null) return;
                var st = new ItemStack(obj, count);
                if (!player.InventoryManager.TryGiveItemstack(st, false))
                    sapi.World.SpawnItemEntity(st, player.Entity?.Pos?.XYZ);
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopNetworkHandler] item refund failed: {0}", ex); }
        }

        // ------------------------------------------------------------------
        //  Survey integration
        // ------------------------------------------------------------------

        private void OnSurveyRequest(IServerPlayer player, StartPrivateShopSurveyMessage msg)
        {
            // Starts the shop's survey quiz for the requesting player. Shops without a
            // surveyQuizId ignore the request.
            if (player == null || msg == null || sapi == null || system == null) return;

            var cfg = ResolveShopForPlayer(player, msg.ShopkeeperEntityId);
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.surveyQuizId)) return;

            // QuizSystem lives on the quest system; fetch ours (null if something is broken).
            var qs = questSystem ?? (questSystem = QuestSystemCache.Get(sapi));
            var quiz = qs?.QuizSystem;
            if (quiz == null) return;

            // A new attempt starts clean: remove the stale watched attribute from any
            // previous failed run.
            if (!string.IsNullOrWhiteSpace(cfg.surveyAttribute))
            {
                player.Entity.WatchedAttributes.RemoveAttribute(cfg.surveyAttribute);
                player.Entity.WatchedAttributes.MarkAllDirty();
            }

            quiz.StartQuiz(sapi, player, cfg.surveyQuizId, true);
        }

        /// <summary>Grants the survey allowance bonus once per shop.</summary>
        public void GrantSurveyBonusIfNeeded(IServerPlayer player, PrivateShopConfig cfg)
        {
            // Zero or negative bonuses disable the grant, and the once-only flag is not set in
            // that case.
            if (player == null || cfg == null) return;
            if (cfg.surveyAllowanceBonus <= 0) return;

            var watched = player.Entity?.WatchedAttributes;
            if (watched == null) return;

            // The flag is stored per shop id on the player entity, so each shop grants its bonus
            // at most once per player, and repeat calls return here.
            string flagKey = "privateshop:survey-bonus-granted:" + cfg.id;
            if (watched.GetBool(flagKey, false)) return; // only once per shop

            int currentAllowance = player.ServerData?.ExtraLandClaimAllowance
                                   ?? watched.GetInt("landclaimallowance", 0);
            // For example, a current allowance of 1000 with a bonus of 500 becomes 1500,
            // saturating at int.MaxValue in the same way as the purchase paths.
            int newAllowance = (int)Math.Min((long)int.MaxValue, (long)currentAllowance + cfg.surveyAllowanceBonus);
            watched.SetInt("landclaimallowance", newAllowance);
            watched.MarkPathDirty("landclaimallowance");
            if (player.ServerData != null) player.ServerData.ExtraLandClaimAllowance = newAllowance;

            watched.SetBool(flagKey, true);
            watched.MarkPathDirty(flagKey);

            if (!string.IsNullOrWhiteSpace(cfg.surveyRewardNotifyKey))
                Notify(player, cfg.surveyRewardNotifyKey);
        }

        /// <summary>
        /// Only the shop configs are reloaded. Open sessions store shop ids rather than configs,
        /// and ResolveShopForPlayer looks up the config again on every request, so the next buy
        /// already uses the new data.
        /// </summary>
        public void Reload()
        {
            if (system == null) return;

            system.LoadFromAssets();
            QuestLog.Important("system/loading", "[privateshop] Hot-reloaded. {0} shop(s) registered.", system.Shops.Count);
        }

        // -------------------------------------------------------------- HELPERS

        private int GetDiscountPercent(PrivateShopConfig cfg, IServerPlayer player)
        {
            // Shops without a discountAttribute have no percentage discount.
            if (string.IsNullOrWhiteSpace(cfg?.discountAttribute)) return 0;

            int pct = player.Entity?.WatchedAttributes?.GetInt(cfg.discountAttribute, 0) ?? 0;
            // Clamped to 0..100. For example, an attribute value of 150 is treated as 100 and a
            // negative value as 0.
            return Math.Max(0, Math.Min(100, pct));
        }

        /// <summary>
        /// Rounds the discounted price up and never lets a positive price fall below 1. For
        /// example, 10 at 15 percent off is 8.5, rounded up to 9, and 1 at 100 percent off is 0,
        /// raised to 1. Zero or negative base costs pass through unchanged.
        /// </summary>
        private static int ApplyDiscount(int baseCost, int discountPercent)
        {
            if (discountPercent <= 0 || baseCost <= 0) return baseCost;
            return Math.Max(1, (int)Math.Ceiling(baseCost * (100.0 - discountPercent) / 100.0));
        }

        private bool HasDiscountItem(PrivateShopItem item, IServerPlayer player)
        {
            if (item?.discountItem == null || string.IsNullOrWhiteSpace(item.discountItem.code)) return false;

            // A configured amount of 0 or less still requires one item, the same minimum that the
            // consuming step in OnBuyRequest uses.
            int need = Math.Max(1, item.discountItem.amount);
            return system.CountInInventory(player, item.discountItem.code, GetDiscountPredicate(item.discountItem)) >= need;
        }

        private static Func<ItemStack, bool> GetDiscountPredicate(ShopDiscountItem di)
        {
            // A null predicate lets every stack of the code count. With requireEmpty set, only
            // stacks whose attributes carry no "ucontents" tree count and can be taken.
            if (di == null || !di.requireEmpty) return null;
            return stack => stack?.Attributes?.GetTreeAttribute("ucontents") == null;
        }

        private int GetDiscountedBaseCost(PrivateShopItem item, IServerPlayer player)
        {
            if (item == null) return 0;

            // A held discount item replaces the base cost with discountedCost, at least 1.
            // Otherwise the configured cost is used, with negative values treated as 0. The
            // percentage discount is applied afterwards by the caller.
            if (item.discountItem != null && HasDiscountItem(item, player))
                return Math.Max(1, item.discountItem.discountedCost);

            return Math.Max(0, item.cost);
        }

        /// <summary>
        /// Extracts containment (ucontents) from rewards (e.g. "givecontainer imageitem 1 book.../uctype.../...").
        /// Used for container icons so the preview in shop grid is correct even without explicit iconUcontents.
        /// </summary>
        private static string ExtractUcontentsFromRewards(List<ShopRewardAction> rewards)
        {
            if (rewards == null) return null;
            // The first givecontainer reward with at least two args wins, and any later containers
            // are not considered for the icon.
            foreach (var r in rewards)
            {
                if (r == null) continue;
                if (!string.Equals(r.action, "givecontainer", StringComparison.OrdinalIgnoreCase)) continue;
                if (r.args == null || r.args.Count < 2) continue;
                // args[0] = container code, args[1] = ucontentsJson
                return r.args[1];
            }
            return null;
        }

        /// <summary>Returns the first positive amount from reward actions (giveitem/givecontainer args "amount").</summary>
        private static int ExtractQuantityFromRewards(List<ShopRewardAction> rewards)
        {
            if (rewards == null) return 1;
            foreach (var r in rewards)
            {
                if (r == null || r.args == null) continue;
                int index = -1;
                if (string.Equals(r.action, "giveitem", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.action, "giveitemattr", StringComparison.OrdinalIgnoreCase)) index = 1;
                else if (string.Equals(r.action, "givecontainer", StringComparison.OrdinalIgnoreCase)) index = 2;
                if (index > 0 && index < r.args.Count && int.TryParse(r.args[index], out int amt) && amt > 0) return amt;
            }
            return 1;
        }

        /// <summary>
        /// Returns the count for the current restock cycle. The stored count is not reset here. It
        /// only reads as 0 once the cycle has expired, and RecordPurchase resets it on the next
        /// purchase.
        /// </summary>
        private int GetPurchaseCount(IServerPlayer player, string shopId, string itemId, double restockHours = 0)
        {
            var watched = player.Entity?.WatchedAttributes;
            if (watched == null) return 0;

            string key = $"privateshop:purchases:{shopId}:{itemId}";

            if (restockHours > 0)
            {
                string cycleKey = $"privateshop:cyclestart:{shopId}:{itemId}";
                double cycleStart = watched.GetDouble(cycleKey, 0);
                // A cycle start of 0 means no cycle has begun, so the stored count is used. For
                // example, restockHours 24 with the cycle starting at 100 and the time now 130
                // gives 30, which is at least 24, so the count reads as 0.
                if (cycleStart > 0 && sapi.World.Calendar.TotalHours - cycleStart >= restockHours)
                {
                    return 0; // Cycle expired
                }
            }

            return watched.GetInt(key, 0);
        }

        /// <summary>
        /// Returns 0 when no cycle has started or the entity is missing. The GUI receives it to
        /// display restock timing.
        /// </summary>
        private double GetCycleStartTime(IServerPlayer player, string shopId, string itemId)
        {
            string cycleKey = $"privateshop:cyclestart:{shopId}:{itemId}";
            return player.Entity?.WatchedAttributes?.GetDouble(cycleKey, 0) ?? 0;
        }

        /// <summary>
        /// 0 means no recorded purchase, which CheckGates and EvaluateItemLock treat as the
        /// cooldown being long over.
        /// </summary>
        private double GetLastPurchaseTime(IServerPlayer player, string shopId, string itemId)
        {
            string key = $"privateshop:lastbuy:{shopId}:{itemId}";
            return player.Entity?.WatchedAttributes?.GetDouble(key, 0) ?? 0;
        }

        /// <summary>
        /// Increments the per-item counter, starting a new restock cycle with a count of 0 when
        /// none exists or the old one has expired, so the first purchase of a cycle stores 1. It
        /// also stamps the last purchase time used for cooldowns.
        /// </summary>
        private void RecordPurchase(IServerPlayer player, string shopId, string itemId, double restockHours = 0)
        {
            var watched = player.Entity?.WatchedAttributes;
            if (watched == null) return;

            string key = $"privateshop:purchases:{shopId}:{itemId}";
            int count = watched.GetInt(key, 0);

            if (restockHours > 0)
            {
                string cycleKey = $"privateshop:cyclestart:{shopId}:{itemId}";
                double cycleStart = watched.GetDouble(cycleKey, 0);
                // The same expiry test as GetPurchaseCount, so the reset here agrees with what the
                // gates saw just before the purchase.
                if (cycleStart <= 0 || sapi.World.Calendar.TotalHours - cycleStart >= restockHours)
                {
                    // Start new cycle
                    watched.SetDouble(cycleKey, sapi.World.Calendar.TotalHours);
                    watched.MarkPathDirty(cycleKey);
                    count = 0;
                }
            }

            watched.SetInt(key, count + 1);
            watched.MarkPathDirty(key);

            string lastBuyKey = $"privateshop:lastbuy:{shopId}:{itemId}";
            // Written on every purchase, even for items without a cooldown, so that adding a
            // cooldown later has a real timestamp to compare against.
            watched.SetDouble(lastBuyKey, sapi.World.Calendar.TotalHours);
            watched.MarkPathDirty(lastBuyKey);
        }

        /// <summary>
        /// Re-sends the full snapshot so the GUI's currency total, counters and locks reflect the
        /// state after this request.
        /// </summary>
        private void Refresh(PrivateShopConfig cfg, IServerPlayer player, long entityId)
        {
            var msg = BuildOpenMessage(cfg, player, entityId);
            sapi.Network.GetChannel(ChannelName).SendPacket(msg, player);
        }

        /// <summary>
        /// Normalises numbers before they reach the client: units and minimums are at least 1,
        /// costs and output are at least 0, and a MaxQuantity of 0 keeps its meaning of no upper
        /// limit.
        /// </summary>
        private static PrivateShopCustomEntryData ToData(PrivateShopCustomEntry e)
        {
            if (e == null) return null;
            return new PrivateShopCustomEntryData
            {
                Id = e.id,
                TitleLangKey = e.titleLangKey,
                HintLangKey = e.hintLangKey,
                UnitSize = Math.Max(1, e.unitSize),
                CostPerUnit = Math.Max(0, e.costPerUnit),
                DefaultQuantity = Math.Max(1, e.defaultQuantity),
                MinQuantity = Math.Max(1, e.minQuantity),
                MaxQuantity = Math.Max(0, e.maxQuantity),
                InputItemCode = e.inputItemCode,
                OutputItemCode = e.outputItemCode,
                OutputPerUnit = Math.Max(0, e.outputPerUnit),
                ExtraInputItemCode = e.extraInputItemCode,
                ExtraInputPerUnit = Math.Max(1, e.extraInputPerUnit)
            };
        }

        /// <summary>
        /// Validates that the shopkeeper entity exists, is alive and is close enough to the player.
        /// Prevents abuse where a crafted packet buys items without being near the shop NPC.
        /// </summary>
        private bool IsShopkeeperInRange(IServerPlayer player, long packetEntityId)
        {
            // Prefer the server-tracked entity id; fall back to what the client sent.
            long entityId = (openShopEntityByPlayer.TryGetValue(player.PlayerUID, out long tracked) && tracked > 0)
                ? tracked
                : packetEntityId;

            // An id of 0 or less means the shop was opened without a shopkeeper entity, so no
            // distance check is made.
            if (entityId <= 0) return true; // no entity context; allow (client-opened shop)

            var shopEntity = sapi.World.GetEntityById(entityId);
            var playerPos = player.Entity?.Pos;

            if (shopEntity == null || !shopEntity.Alive || playerPos == null) return false;

            // 16 blocks (trading range for villager NPCs).
            return playerPos.Dimension == shopEntity.Pos.Dimension && playerPos.SquareDistanceTo(shopEntity.Pos) <= (ShopBuyMaxDistance * ShopBuyMaxDistance);
        }

        /// <summary>
        /// Resolves the shop config the player currently has open. Tries the per-player
        /// session entries first; if missing, falls back to the shopkeeper entity's
        /// "privateshop-id" attribute so a buy message that arrives mid-render still works.
        /// </summary>
        private PrivateShopConfig ResolveShopForPlayer(IServerPlayer player, long shopkeeperEntityId)
        {
            // The session entry is used only while its shop id still exists, so a shop removed on
            // reload falls through to the entity lookup.
            if (player != null && openShopByPlayer.TryGetValue(player.PlayerUID, out string shopId))
            {
                var cfg = system.Get(shopId);
                if (cfg != null) return cfg;
            }

            // The entity's runtime attribute "privateshop-id" takes precedence over the
            // "privateshopId" attribute in its type properties.
            var ent = sapi.World.GetEntityById(shopkeeperEntityId);
            string id = ent?.Attributes?.GetString("privateshop-id");
            if (string.IsNullOrWhiteSpace(id))
                id = ent?.Properties?.Attributes?["privateshopId"].AsString(null);

            if (string.IsNullOrWhiteSpace(id)) return null;
            return system.Get(id);
        }

        private static PrivateShopItem FindItem(PrivateShopConfig cfg, string id)
        {
            // Matching ignores case, and the first matching item wins.
            if (cfg?.items == null || string.IsNullOrWhiteSpace(id)) return null;

            foreach (var it in cfg.items)
            {
                if (it != null && string.Equals(it.id, id, StringComparison.OrdinalIgnoreCase)) return it;
            }

            return null;
        }

        private void PlaySound(IServerPlayer player, string soundAsset)
        {
            // Items and entries without a configured sound fall back to the cash register effect.
            string sound = string.IsNullOrWhiteSpace(soundAsset)
                ? "game:sounds/effect/cashregister"
                : soundAsset;

            try
            {
                // The sound plays at the player's entity within a 16-block range. A failure is
                // only logged, because the purchase is already complete by the time this runs.
                sapi.World.PlaySoundAt(
                    new AssetLocation(sound),
                    player.Entity,
                    null,
                    randomizePitch: false,
                    range: 16,
                    volume: 0.35f
                );
            }
            catch (Exception ex) { QuestLog.Warning("system/errors", "[PrivateShopNetworkHandler] non-critical operation failed: {0}", ex); }
        }

        /// <summary>
        /// Sends an in-game error and a chat notification to the player, translated from the lang key.
        /// </summary>
        private void Notify(IServerPlayer player, string langKey)
        {
            // Blank keys are ignored, which lets callers pass optional notify keys without
            // checking them first.
            if (string.IsNullOrWhiteSpace(langKey) || player == null) return;
            var msg = Lang.GetL(player.LanguageCode, langKey);
            // If the player's language lookup returns nothing or returns the key itself, the text
            // is looked up again through LocalizationUtils.GetSafe.
            if (string.IsNullOrWhiteSpace(msg) || msg == langKey) msg = LocalizationUtils.GetSafe(langKey);
            // The same text is shown both as an in-game error and as a chat notification.
            player.SendIngameError("", msg);
            player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
        }
    }
}
