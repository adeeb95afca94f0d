/*
 * Runs the server side of the bounty board's network traffic: it registers one channel, sends
 * client requests to the lifecycle, PvP, fund and shop services, and answers each request with a
 * result packet and, where needed, a fresh board page. Opening the post or donation screen creates
 * a per-player escrow inventory whose id is the prefix plus the player UID. That inventory is
 * tracked in a shared dictionary until a post or donation consumes its items, or until a close,
 * reopen or disconnect returns them to the player. Board pages pack contracts, fund and currency
 * summaries, reputation, rarity colours and shop data into index-aligned parallel lists. The file
 * also holds a permissive escrow slot, two objective trackers that only fix their type id and
 * demand, and a name-to-UID lookup that checks online players before stored player data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Inventory;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty
{
    public class BountyNetworkHandler
    {
        public const string ChannelId = "brinevan:bounty";

        private readonly ICoreServerAPI sapi;
        private readonly BountySystem bountySystem;
        /// <summary>
        /// Maps each open escrow inventory id to the UID of the player who owns it, with
        /// case-insensitive keys. An entry means the escrow is open and its items have not yet been
        /// consumed or returned. Removing the entry is what claims the single return, so every path
        /// that hands items back or consumes them removes the id.
        /// </summary>
        private readonly Dictionary<string, string> _openInventories = new(StringComparer.OrdinalIgnoreCase);

        public BountyNetworkHandler(ICoreServerAPI sapi, BountySystem bountySystem)
        {
            this.sapi = sapi;
            this.bountySystem = bountySystem;

            // Both directions share this one channel. The client-to-server messages get handlers
            // below, and the server-to-client packets are only registered so they can be sent. The
            // channel numbers message types by registration order, so the client must register the
            // same types in the same order.
            IServerNetworkChannel channel = sapi.Network.RegisterChannel(ChannelId);
            channel.RegisterMessageType<BountyOpenBoardMessage>();
            channel.RegisterMessageType<BountyAcceptMessage>();
            channel.RegisterMessageType<BountyTurnInMessage>();
            channel.RegisterMessageType<BountyAbandonMessage>();
            channel.RegisterMessageType<BountyCancelPostMessage>();
            channel.RegisterMessageType<BountyCollectMessage>();
            channel.RegisterMessageType<BountyOpenPostGuiMessage>();
            channel.RegisterMessageType<BountySubmitPostMessage>();
            channel.RegisterMessageType<BountyCloseEscrowMessage>();
            channel.RegisterMessageType<BountyOpenFundGuiMessage>();
            channel.RegisterMessageType<BountyDonateMessage>();
            channel.RegisterMessageType<BountyFundRetagMessage>();
            channel.RegisterMessageType<BountyShopBuyMessage>();
            channel.RegisterMessageType<BountyBoardPagePacket>();
            channel.RegisterMessageType<BountyOpenPostGuiPacket>();
            channel.RegisterMessageType<BountyOpenFundGuiPacket>();
            channel.RegisterMessageType<BountyResultPacket>();
            channel.RegisterMessageType<BountyBoardChangedPacket>();
            channel.RegisterMessageType<BountyActiveQuestsPacket>();

            channel
                .SetMessageHandler<BountyOpenBoardMessage>(OnOpenBoard)
                .SetMessageHandler<BountyAcceptMessage>(OnAccept)
                .SetMessageHandler<BountyTurnInMessage>(OnTurnIn)
                .SetMessageHandler<BountyAbandonMessage>(OnAbandon)
                .SetMessageHandler<BountyCancelPostMessage>(OnCancelPost)
                .SetMessageHandler<BountyCollectMessage>(OnCollect)
                .SetMessageHandler<BountyOpenPostGuiMessage>(OnOpenPostGui)
                .SetMessageHandler<BountySubmitPostMessage>(OnSubmitPost)
                .SetMessageHandler<BountyCloseEscrowMessage>(OnCloseEscrow)
                .SetMessageHandler<BountyOpenFundGuiMessage>(OnOpenFundGui)
                .SetMessageHandler<BountyDonateMessage>(OnDonate)
                .SetMessageHandler<BountyFundRetagMessage>(OnFundRetag)
                .SetMessageHandler<BountyShopBuyMessage>(OnShopBuy);

            // Disconnects are hooked so that escrow contents still waiting for submission are not
            // lost.
            sapi.Event.PlayerLeave += OnPlayerLeave;
        }

        private void OnPlayerLeave(IServerPlayer player)
        {
            // 玩家离线时，把发布/捐献托管箱里尚未提交的物品全部退回给玩家。
            if (player?.InventoryManager == null) return;
            foreach (string prefix in new[] { "bountypost-", "bountyfund-" })
            {
                string invId = prefix + player.PlayerUID;
                // The id is removed before the items are returned, so a close message that arrives
                // late finds no entry and cannot return the same items a second time.
                _openInventories.Remove(invId);
                var inv = player.InventoryManager.GetInventory(invId);
                if (inv != null)
                {
                    // Any items that do not fit in the player's inventory are dropped in the
                    // world. A failure is logged and the loop still goes on to the other prefix,
                    // so one broken inventory does not block the other.
                    try { ReturnInventoryItems(player, inv, closeAfter: false); }
                    catch (Exception ex)
                    {
                        sapi.Logger.Error("[BountyNetworkHandler] OnPlayerLeave return failed for {0}: {1}", player.PlayerName, ex);
                    }
                }
            }
        }

        public void OpenBoardFor(IServerPlayer player)
        {
            // Public entry point for server-side callers. It always shows the global board.
            SendBoardPage(player, "global");
        }

        private void OnOpenBoard(IServerPlayer fromPlayer, BountyOpenBoardMessage message)
        {
            // A missing message or a missing board key falls back to the global board.
            SendBoardPage(fromPlayer, message?.BoardKey ?? "global");
        }

        private void SendBoardPage(IServerPlayer player, string boardKey)
        {
            // Nothing is sent while the lifecycle or its state is missing, so the client keeps
            // whatever page it already shows.
            var state = bountySystem.Lifecycle?.State;
            if (state == null) return;
            var packet = new BountyBoardPagePacket { BoardKey = boardKey };
            foreach (var contract in state.Contracts)
            {
                packet.Contracts.Add(contract);
            }
            // 按(物品, 档位)聚合，每条带数量、锁定数量与档位。
            var grouped = bountySystem.Fund.SummarizeItemsByTag(state);
            foreach (var entry in grouped)
            {
                packet.FundItemCodes.Add(entry.Item1);
                packet.FundItemAmounts.Add(entry.Item3);
                packet.FundReservedAmounts.Add(entry.Item4);
                packet.FundItemRarityTags.Add(entry.Item2 ?? "");
            }
            // 金额基金（流通币）也一并下发，按币种展示数量与可支付/锁定分层。
            var funds = bountySystem.Fund.Summarize(state);
            var currencyAvail = funds.Item3;
            var currencyReserved = funds.Item4;
            // Only currencies that have an available entry are sent. The reserved amount is looked
            // up per key and defaults to 0, so all three currency lists stay aligned.
            foreach (var kv in currencyAvail)
            {
                packet.FundCurrencyKeys.Add(kv.Key);
                packet.FundCurrencyAmounts.Add(kv.Value);
                packet.FundCurrencyReservedAmounts.Add(currencyReserved.TryGetValue(kv.Key, out int r) ? r : 0);
            }
            packet.RewardCurrencyKey = bountySystem.Config?.Pools?.RewardCurrencyKey;
            string repKey = bountySystem.Config?.Pools?.RewardReputationKey;
            packet.ReputationKey = repKey;
            // The reputation amount is only filled in when a reputation key is configured.
            // Otherwise the packet keeps its default value.
            if (!string.IsNullOrWhiteSpace(repKey))
            {
                var progression = sapi.ModLoader.GetModSystem<VsQuest.Systems.Reputation.PlayerProgressionSystem>(true);
                packet.ReputationAmount = progression?.GetReputation(player.PlayerUID, repKey) ?? 0;
            }
            foreach (var rarity in bountySystem.Config?.Rarities ?? new List<BountyRarityConfig>())
            {
                packet.RarityIds.Add(rarity.Id ?? "");
                packet.RarityColorHexes.Add(rarity.ColorHex ?? "");
            }
            // Restocking runs before the shop data is built, so the page shows stock that is
            // already due to refresh.
            bountySystem.Shop?.EnsureRestock(player, state);
            bountySystem.Shop?.BuildShopData(player, packet);
            var shopCfg = bountySystem.Config?.Shop;
            if (shopCfg != null && shopCfg.RestockDays > 0)
            {
                double now = sapi.World.Calendar.TotalDays;
                // A player with no recorded restock is treated as if the last restock happened
                // exactly one period ago, which gives 0 days remaining. With RestockDays 3, a last
                // restock at day 10.0 and now 11.5, the remaining time is 10 + 3 - 11.5 = 1.5
                // days. Max clamps overdue values to 0.
                double lastStock = state.PlayerShopRestockDays.TryGetValue(player.PlayerUID, out double ld)
                    ? ld : (now - shopCfg.RestockDays);
                packet.ShopRestockDays = System.Math.Max(0, lastStock + shopCfg.RestockDays - now);
            }
            sapi.Network.GetChannel(ChannelId).SendPacket(packet, player);
        }

        public void BroadcastChanged()
        {
            // The changed packet carries no data and only tells every client that the board
            // changed. Each player's own list is then pushed separately.
            sapi.Network.GetChannel(ChannelId).BroadcastPacket(new BountyBoardChangedPacket());
            // 同时把最新的任务列表推给每个在线玩家。
            SendActiveQuestsToAll();
        }

        public void SendActiveQuestsToAll()
        {
            foreach (var player in QuestOnlinePlayers.All)
            {
                // Null entries in the online list are skipped.
                if (player != null) SendActiveQuests(player);
            }
        }

        public void SendActiveQuests(IServerPlayer player)
        {
            var state = bountySystem.Lifecycle?.State;
            // Nothing is sent without state or a player UID, so the client keeps its previous
            // list.
            if (state == null || player?.PlayerUID == null) return;
            var list = new List<BountyContract>();
            // State and source are compared case-sensitively, while UIDs are compared ignoring
            // case. A contract matches at most one branch because the state values differ, and the
            // continue statements make that explicit. Contracts the player posted and someone else
            // has claimed are not listed for the author.
            foreach (var c in state.Contracts)
            {
                if (c == null) continue;
                // 自己接取中的契约
                if (c.State == "claimed" && string.Equals(c.ClaimedByUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(c);
                    continue;
                }
                // 自己发布、尚未被接取的契约
                if (c.State == "open" && c.Source == "player"
                    && string.Equals(c.AuthorUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(c);
                    continue;
                }
                // 自己发布、已完成的契约
                if (c.State == "fulfilled" && c.Source == "player"
                    && string.Equals(c.AuthorUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(c);
                }
            }
            sapi.Network.GetChannel(ChannelId)
                .SendPacket(new BountyActiveQuestsPacket { Contracts = list }, player);
        }

        private void OnAccept(IServerPlayer fromPlayer, BountyAcceptMessage message)
        {
            // The lifecycle returns an error key, or null on success. SendResult turns that into
            // the success flag. The other lifecycle handlers below follow the same pattern.
            string error = bountySystem.Lifecycle.Accept(fromPlayer, message?.ContractId);
            SendResult(fromPlayer, error);
        }

        private void OnTurnIn(IServerPlayer fromPlayer, BountyTurnInMessage message)
        {
            string error = bountySystem.Lifecycle.TurnIn(fromPlayer, message?.ContractId);
            SendResult(fromPlayer, error);
        }

        private void OnAbandon(IServerPlayer fromPlayer, BountyAbandonMessage message)
        {
            string error = bountySystem.Lifecycle.Abandon(fromPlayer, message?.ContractId);
            SendResult(fromPlayer, error);
        }

        private void OnCancelPost(IServerPlayer fromPlayer, BountyCancelPostMessage message)
        {
            string error = bountySystem.Lifecycle.CancelPost(fromPlayer, message?.ContractId);
            SendResult(fromPlayer, error);
        }

        private void OnCollect(IServerPlayer fromPlayer, BountyCollectMessage message)
        {
            string error = bountySystem.Lifecycle.Collect(fromPlayer, message?.ContractId);
            // Only collect sends a success info key, so the client can show that the reward was
            // collected.
            SendResult(fromPlayer, error, "brinevan:bounty-collected");
        }

        private void OnOpenPostGui(IServerPlayer fromPlayer, BountyOpenPostGuiMessage message)
        {
            try
            {
                var config = bountySystem.Config;
                // Both sections are needed further down for the slot count, the limits and the
                // target lists. Without them the player only gets the generic failure key.
                if (config?.PlayerTasks == null || config?.Pools == null)
                {
                    sapi.Logger.Error("[BountyNetworkHandler] OnOpenPostGui: config is null for player {0}", fromPlayer?.PlayerName);
                    SendResult(fromPlayer, "brinevan:bounty-error-failed");
                    return;
                }

                string invId = "bountypost-" + fromPlayer.PlayerUID;
                // Items left in an earlier post escrow with the same id are handed back and that
                // inventory is closed before a new one replaces it, so reopening the screen does
                // not lose items.
                var oldInv = fromPlayer.InventoryManager.GetInventory(invId);
                if (oldInv != null)
                {
                    try
                    {
                        ReturnInventoryItems(fromPlayer, oldInv, closeAfter: false);
                        fromPlayer.InventoryManager.CloseInventory(oldInv);
                    }
                    catch (Exception ex)
                    {
                        sapi.Logger.Error("[BountyNetworkHandler] OnOpenPostGui cleanup failed for {0}: {1}", fromPlayer?.PlayerName, ex);
                    }
                }

                // At least one reward slot always exists. For example, a configured
                // RewardSlotCount of 0 gives 1 slot.
                int slotCount = Math.Max(1, config.PlayerTasks.RewardSlotCount);
                var inv = new InventoryGeneric(slotCount, invId, sapi,
                    (int id, InventoryGeneric inventory) => new BountySlot(inventory));
                fromPlayer.InventoryManager.OpenInventory(inv);
                // Tracking starts here. OnCloseEscrow only returns items for ids that are present
                // in this dictionary.
                _openInventories[invId] = fromPlayer.PlayerUID;

                var state = bountySystem.Lifecycle.State;
                double totalDays = sapi.World.Calendar.TotalDays;
                double lastPostDays = 0;
                // Remaining cooldown in hours uses day fractions times 24. With PostCooldownHours
                // 12, a last post at day 10.0 and now 10.25, the result is 12 - 0.25 * 24 = 6. A
                // player who has never posted gets 0.
                double cooldownRemaining = state?.LastPostTotalDays?.TryGetValue(fromPlayer.PlayerUID, out lastPostDays) == true
                    ? Math.Max(0, config.PlayerTasks.PostCooldownHours - (totalDays - lastPostDays) * 24.0)
                    : 0;
                // Only open and claimed player posts count toward the active limit, so fulfilled
                // posts do not block new ones. The author UID is compared case-sensitively here.
                int activePosts = state?.Contracts?.FindAll(c => c.Source == "player"
                    && c.AuthorUid == fromPlayer.PlayerUID
                    && (c.State == "open" || c.State == "claimed"))?.Count ?? 0;
                // Expiry bounds are clamped so that 1 <= min <= max. For example, min 0.5 and max
                // 0 become 1 and 1. A default of 0 or less falls back to the min.
                double expireMin = Math.Max(1.0, config.PlayerTasks.ExpireDaysMin);
                double expireMax = Math.Max(expireMin, config.PlayerTasks.ExpireDaysMax);
                double expireDefault = config.PlayerTasks.ExpireDays > 0 ? config.PlayerTasks.ExpireDays : expireMin;
                sapi.Network.GetChannel(ChannelId).SendPacket(new BountyOpenPostGuiPacket
                {
                    InventoryId = invId,
                    AllowedKinds = new List<string>(config.PlayerTasks.AllowedKinds),
                    KillTargets = GetTargetCodes(config.Pools.KillTargets, config.Pools.KillTargetEntries),
                    GatherTargets = GetTargetCodes(config.Pools.GatherTargets, config.Pools.GatherTargetEntries),
                    BlockTargets = GetTargetCodes(config.Pools.BlockTargets, config.Pools.BlockTargetEntries),
                    MaxDemand = config.PlayerTasks.MaxDemand,
                    RewardSlotCount = slotCount,
                    PostCooldownHours = config.PlayerTasks.PostCooldownHours,
                    PostCooldownRemainingHours = cooldownRemaining,
                    MaxActivePosts = config.PlayerTasks.MaxActivePostsPerPlayer,
                    ActivePosts = activePosts,
                    ExpireDaysMin = expireMin,
                    ExpireDaysMax = expireMax,
                    ExpireDaysDefault = expireDefault,
                    PlayerNames = QuestOnlinePlayers.All
                        .Where(p => p != null && p.PlayerUID != fromPlayer.PlayerUID)
                        .Select(p => p.PlayerName)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()
                }, fromPlayer);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing inventory manager, is logged and reported as
                // the generic failure key. An exception thrown while sending that report is
                // swallowed.
                sapi.Logger.Error("[BountyNetworkHandler] OnOpenPostGui failed for player {0}: {1}", fromPlayer?.PlayerName, ex);
                try
                {
                    SendResult(fromPlayer, "brinevan:bounty-error-failed");
                }
                catch { }
            }
        }

        private void OnSubmitPost(IServerPlayer fromPlayer, BountySubmitPostMessage message)
        {
            // A request without an inventory id is ignored without sending any reply.
            if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;
            IInventory inv = null;
            try
            {
                inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
                if (inv == null)
                {
                    SendResult(fromPlayer, "brinevan:bounty-error-failed");
                    return;
                }

                string error;
                // The kill_player kind goes to the PvP service, which takes a target player name.
                // Every other kind goes to the lifecycle with a target code and a demand. Both
                // receive the escrow inventory and read the reward items from it.
                if (message.Kind == "kill_player")
                {
                    error = bountySystem.PvP.PostPvPContract(
                        fromPlayer,
                        message.TargetPlayerName,
                        inv,
                        message.ExpireDays);
                }
                else
                {
                    error = bountySystem.Lifecycle.PostContract(
                        fromPlayer,
                        message.Kind,
                        message.TargetCode,
                        message.Demand,
                        message.Title,
                        message.Description,
                        inv,
                        message.ExpireDays);
                }

                // 发布成功后关闭托管箱；失败时托管箱保持打开，物品留在箱内。
                if (error == null)
                {
                    fromPlayer.InventoryManager.CloseInventory(inv);
                    // The tracking entry is removed together with the close, so a later close
                    // message returns nothing that the post has already taken.
                    _openInventories.Remove(message.InventoryId);
                }
                // On an error the escrow stays open and tracked, so the player can fix the form
                // and submit again, or close the escrow to get the items back.
                SendResult(fromPlayer, error, "brinevan:bounty-posted");
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[BountyNetworkHandler] OnSubmitPost failed for player {0}: {1}", fromPlayer?.PlayerName, ex);
                try
                {
                    // After an exception the escrow is closed and its id is no longer tracked. The
                    // failure is still reported to the client.
                    if (inv != null)
                    {
                        fromPlayer.InventoryManager.CloseInventory(inv);
                        _openInventories.Remove(message.InventoryId);
                    }
                }
                catch { }
                try
                {
                    SendResult(fromPlayer, "brinevan:bounty-error-failed");
                }
                catch (Exception sendEx)
                {
                    sapi.Logger.Error("[BountyNetworkHandler] SendResult failed: {0}", sendEx);
                }
            }
        }

        private void OnCloseEscrow(IServerPlayer fromPlayer, BountyCloseEscrowMessage message)
        {
            // Blank ids and unknown inventories are ignored without sending any reply.
            if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;
            IInventory inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inv == null) return;
            // 先移除再退回物品，保证同一托管箱只退回一次。
            if (!_openInventories.Remove(message.InventoryId)) return;
            try
            {
                ReturnInventoryItems(fromPlayer, inv, closeAfter: true);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[BountyNetworkHandler] OnCloseEscrow failed for {0}: {1}", fromPlayer?.PlayerName, ex);
            }
        }

        private void OnOpenFundGui(IServerPlayer fromPlayer, BountyOpenFundGuiMessage message)
        {
            var config = bountySystem.Config;
            // When the fund or donations are disabled, the request is ignored and no result packet
            // is sent.
            if (!config.Fund.Enabled || !config.Fund.DonationEnabled) return;

            string invId = "bountyfund-" + fromPlayer.PlayerUID;
            var oldInv = fromPlayer.InventoryManager.GetInventory(invId);
            // Like the post screen, this hands back leftover donation items and closes the old
            // escrow before replacing it.
            if (oldInv != null)
            {
                ReturnInventoryItems(fromPlayer, oldInv, closeAfter: false);
                fromPlayer.InventoryManager.CloseInventory(oldInv);
            }

            // The donation slot count comes straight from the config, with no minimum applied
            // here.
            var inv = new InventoryGeneric(config.Fund.DonationSlotCount, invId, sapi,
                (int id, InventoryGeneric inventory) => new BountySlot(inventory));
            fromPlayer.InventoryManager.OpenInventory(inv);
            _openInventories[invId] = fromPlayer.PlayerUID;

            // 下发档位下拉表（Id 即 tag）
            var rarityIds = new List<string>();
            // Blank rarity ids are left out, so the dropdown only offers usable tags.
            foreach (var rarity in config.Rarities ?? new List<BountyRarityConfig>())
            {
                if (!string.IsNullOrWhiteSpace(rarity?.Id)) rarityIds.Add(rarity.Id);
            }
            sapi.Network.GetChannel(ChannelId).SendPacket(new BountyOpenFundGuiPacket
            {
                InventoryId = invId,
                SlotCount = config.Fund.DonationSlotCount,
                RarityIds = rarityIds
            }, fromPlayer);
        }

        private void OnDonate(IServerPlayer fromPlayer, BountyDonateMessage message)
        {
            if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;
            IInventory inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inv == null)
            {
                SendResult(fromPlayer, "brinevan:bounty-error-failed");
                return;
            }

            // The requested rarity is mapped to a configured id or to null (no tag) before
            // donating.
            string tag = NormalizeRarityTag(message.Rarity);
            // The fund service takes the escrow contents and returns how many stacks it accepted.
            // A result of 0 or less means nothing was donated, so the escrow stays open and its
            // items remain available for return.
            int stacks = bountySystem.Fund.DonateInventory(bountySystem.Lifecycle.State, inv, tag);
            if (stacks <= 0)
            {
                SendResult(fromPlayer, "brinevan:bounty-error-escrow-empty");
                return;
            }

            // Closing the escrow and dropping the tracking entry after a successful donation means
            // a later close message cannot return the donated items.
            fromPlayer.InventoryManager.CloseInventory(inv);
            _openInventories.Remove(message.InventoryId);
            QuestLog.Important("players/player-rewards", "[Bounty] {0} donated {1} stacks to the fund", fromPlayer.PlayerName, stacks);
            SendResult(fromPlayer, null, "brinevan:bounty-donated");
            bountySystem.Lifecycle.NotifyChanged();
        }

        // 管理员改写基金库中某一物品、档位那一组的档位（按整组搬迁）
        private void OnFundRetag(IServerPlayer fromPlayer, BountyFundRetagMessage message)
        {
            if (fromPlayer == null || message == null) return;
            // 权限校验：仅管理员
            string role = fromPlayer.Role?.Code;
            if (!string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(role, "suadmin", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(role, "crmod", StringComparison.OrdinalIgnoreCase)
                && !fromPlayer.HasPrivilege(Privilege.give))
            {
                SendResult(fromPlayer, "brinevan:bounty-error-failed");
                return;
            }
            var state = bountySystem.Lifecycle?.State;
            if (state == null) return;

            string newTag = NormalizeRarityTag(message.NewTag);
            // The whole group for the item code and current tag is moved to the normalized new
            // tag. A null new tag means no tag. A count of 0 or less is reported as an empty
            // retag.
            int changed = bountySystem.Fund.RetagFundGroup(state, message.ItemCode, message.CurrentTag, newTag);
            if (changed <= 0)
            {
                SendResult(fromPlayer, "brinevan:bounty-fund-retag-empty");
                return;
            }
            bountySystem.Lifecycle.NotifyChanged();
            // The admin gets a fresh global page at once so the changed grouping shows up.
            SendBoardPage(fromPlayer, "global");
        }

        private string NormalizeRarityTag(string rarity)
        {
            // Blank input or the word any (ignoring case) means no tag. A configured id is
            // returned in its configured casing, so RARE matches a configured rare and returns
            // rare. Unknown names also become null, so they are treated as no tag.
            if (string.IsNullOrWhiteSpace(rarity) || string.Equals(rarity, "any", StringComparison.OrdinalIgnoreCase)) return null;
            // 任意已配置档位，未知档位按无档处理
            foreach (var r in bountySystem.Config?.Rarities ?? new List<BountyRarityConfig>())
            {
                if (string.Equals(r?.Id, rarity, StringComparison.OrdinalIgnoreCase)) return r.Id;
            }
            return null;
        }

        private void OnShopBuy(IServerPlayer fromPlayer, BountyShopBuyMessage message)
        {
            // Restocking runs before the purchase, so the purchase works against stock that is
            // already due to refresh.
            bountySystem.Shop?.EnsureRestock(fromPlayer, bountySystem.Lifecycle?.State);
            string error = bountySystem.Shop?.Buy(fromPlayer, message?.ItemId);
            if (error == null)
            {
                SendResult(fromPlayer, null, "brinevan:bounty-shop-bought");
                // After a successful purchase the page is resent so that stock and currency shown
                // to the buyer are up to date.
                SendBoardPage(fromPlayer, "global");
            }
            else
            {
                SendResult(fromPlayer, error);
            }
        }

        private void ReturnInventoryItems(IServerPlayer player, IInventory inv, bool closeAfter)
        {
            // Each stack is taken out of its slot before being given away, so the same stack is
            // never in the escrow and with the player at once. MarkDirty flags the emptied slot as
            // changed. TryGiveOrDrop drops in the world whatever does not fit in the player's
            // inventory.
            foreach (ItemSlot slot in inv)
            {
                if (slot == null || slot.Empty) continue;
                ItemStack stack = slot.Itemstack;
                slot.Itemstack = null;
                slot.MarkDirty();
                player.TryGiveOrDrop(stack);
            }
            // Callers that close the inventory themselves, or that run while the player is
            // leaving, pass false here.
            if (closeAfter) player.InventoryManager.CloseInventory(inv);
        }

        /// <summary>
        /// Joins the plain code list with the structured entries. Blank codes are skipped, and
        /// duplicates are removed ignoring case, with the first spelling kept. For example, wolf in
        /// the legacy list and Wolf in the entries yield a single wolf.
        /// </summary>
        private static List<string> GetTargetCodes(List<string> legacy, List<BountyTargetConfig> entries)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (legacy != null)
            {
                foreach (var value in legacy) if (!string.IsNullOrWhiteSpace(value)) result.Add(value);
            }

            if (entries != null)
            {
                foreach (var entry in entries)
                {
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.Code)) result.Add(entry.Code);
                }
            }

            return new List<string>(result);
        }

        /// <summary>
        /// A null error key means success. The info key is only sent on success, so the client
        /// never receives both keys at once. A missing channel or a send failure is only logged,
        /// which lets handlers call this from inside their own catch blocks.
        /// </summary>
        private void SendResult(IServerPlayer player, string errorKey, string successInfoKey = null)
        {
            try
            {
                var channel = sapi.Network.GetChannel(ChannelId);
                if (channel == null)
                {
                    sapi.Logger.Error("[BountyNetworkHandler] SendResult: channel {0} is null", ChannelId);
                    return;
                }

                channel.SendPacket(new BountyResultPacket
                {
                    Success = errorKey == null,
                    ErrorKey = errorKey,
                    InfoKey = errorKey == null ? successInfoKey : null
                }, player);
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[BountyNetworkHandler] SendResult failed: {0}", ex);
            }
        }
    }

    public class BountySlot : ItemSlot
    {
        public BountySlot(InventoryBase inventory) : base(inventory) { }

        /// <summary>
        /// Accepts any source slot that holds a stack. Nothing is filtered by item type here.
        /// </summary>
        public override bool CanHold(ItemSlot itemstackFromSourceSlot)
        {
            return itemstackFromSourceSlot?.Itemstack != null;
        }
    }

    public class CompleteEncounterObjectiveTracker : BaseObjectiveTracker
    {
        public const string ObjectiveTypeId = "bountycompleteencounter";
        public override string ObjectiveType => ObjectiveTypeId;
        /// <summary>
        /// Only fixes the objective type id. When no objective is given, the demand falls back to
        /// 1.
        /// </summary>
        public CompleteEncounterObjectiveTracker(Objective objective) : base(objective?.demand ?? 1, objective?.validCodes, null) { }
    }

    public class KillPlayerObjectiveTracker : BaseObjectiveTracker
    {
        public const string ObjectiveTypeId = "bountykillplayer";
        public override string ObjectiveType => ObjectiveTypeId;
        /// <summary>
        /// Same construction as the encounter tracker, with a different type id.
        /// </summary>
        public KillPlayerObjectiveTracker(Objective objective) : base(objective?.demand ?? 1, objective?.validCodes, null) { }
    }

    public class OfflinePlayerProfileLookup : IPlayerProfileLookup
    {
        private readonly ICoreServerAPI sapi;

        public OfflinePlayerProfileLookup(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Online players are checked first, ignoring case. After that the stored player data is
        /// searched by last known name. The result is null when a name is blank or matches nothing.
        /// </summary>
        public string ResolveUidByName(string playerName)
        {
            if (string.IsNullOrWhiteSpace(playerName)) return null;

            var online = QuestOnlinePlayers.All;
            foreach (var p in online)
            {
                if (string.Equals(p.PlayerName, playerName, StringComparison.OrdinalIgnoreCase)) return p.PlayerUID;
            }

            return sapi.PlayerData.GetPlayerDataByLastKnownName(playerName)?.PlayerUID;
        }
    }
}
