/*
 * Runs the server half of disenchanting, plus a nested client registration, over one shared
 * network channel. An open request from a player builds a six-slot inventory with the id
 * "disenchant-" + player UID. The handler records which shop it belongs to in _inventoryShopIds
 * and sends the client the currency details and the allowed items. A disenchant request looks up
 * that shop, values every item, clears the slots, credits the currency and closes the inventory. A
 * close message or the player leaving returns the slot contents instead. On the client, packets
 * are routed to an open QuestSelectGui first, and otherwise to DisenchantGui.ActiveGui.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;
using VsQuest.Systems.Shop;

namespace VsQuest.Systems.Disenchant
{
    public class DisenchantNetworkHandler
    {
        private readonly ICoreServerAPI sapi;
        private const string ChannelId = "brinevan:disenchant";
        /// <summary>
        /// Maps each open disenchant inventory id to its shop id. An entry is added on open and
        /// removed after success, on close and on leave. A request whose id has no entry is
        /// rejected, so an open must come before a disenchant.
        /// </summary>
        private readonly Dictionary<string, string> _inventoryShopIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DisenchantNetworkHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            // The client registers the same five message types in the same order; keep both lists
            // matched when adding a type.
            sapi.Network.RegisterChannel(ChannelId)
                .RegisterMessageType<OpenDisenchantGuiMessage>()
                .RegisterMessageType<OpenDisenchantGuiPacket>()
                .RegisterMessageType<DisenchantRequestMessage>()
                .RegisterMessageType<DisenchantResultPacket>()
                .RegisterMessageType<DisenchantCloseMessage>()
                .SetMessageHandler<OpenDisenchantGuiMessage>(OnOpenGuiMessage)
                .SetMessageHandler<DisenchantRequestMessage>(OnDisenchantRequest)
                .SetMessageHandler<DisenchantCloseMessage>(OnCloseMessage);

            sapi.Event.PlayerLeave += OnPlayerLeave;
        }

        private void OnPlayerLeave(IServerPlayer player)
        {
            if (player?.InventoryManager == null) return;

            // The id is rebuilt from the UID with the same scheme used on open. Items are returned
            // without an explicit close because the player is leaving.
            string invId = "disenchant-" + player.PlayerUID;
            _inventoryShopIds.Remove(invId);
            var inv = player.InventoryManager.GetInventory(invId);
            if (inv != null)
            {
                ReturnInventoryItems(player, inv, false);
            }
        }

        private void OnOpenGuiMessage(IServerPlayer fromPlayer, OpenDisenchantGuiMessage message)
        {
            if (fromPlayer?.InventoryManager == null) return;

            string shopId = message?.ShopId;
            if (string.IsNullOrWhiteSpace(shopId)) return;

            if (!ShopContextRegistry.TryGetHandler(shopId, out var handler) || handler == null)
            {
                QuestLog.Warning("system/errors", "[Disenchant] No shop handler for {0} from {1}", shopId, fromPlayer.PlayerName);
                return;
            }

            // One inventory per player: a stale one with the same id first gives its items back
            // and is closed, so reopening never discards items. The shop mapping entry is then
            // overwritten.
            string invId = "disenchant-" + fromPlayer.PlayerUID;
            var existing = fromPlayer.InventoryManager.GetInventory(invId);
            if (existing != null)
            {
                ReturnInventoryItems(fromPlayer, existing, false);
                fromPlayer.InventoryManager.CloseInventory(existing);
            }

            var disenchantInv = new InventoryGeneric(6, invId, sapi, (id, inventory) => new DisenchantSlot(inventory));
            fromPlayer.InventoryManager.OpenInventory(disenchantInv);
            _inventoryShopIds[invId] = shopId;

            ShopConfig shopConfig = handler.GetShopConfig(shopId);
            string currencyNameKey = shopConfig?.localization?.currencyName ?? "";
            // The same default color string the client dialog uses when none is given.
            string currencyColor = shopConfig?.localization?.currencyColor ?? "#A78BFA";
            int currencyAmount = handler.GetCurrencyForShop(shopId, fromPlayer.PlayerUID);

            var allowedItemCodes = DisenchantService.GetDisenchantableItemCodes(shopConfig);
            // The server-side slots get the allowed item codes. The client receives the same codes
            // in the packet below, so both sides can apply the same filter.
            foreach (var slot in disenchantInv)
            {
                if (slot is DisenchantSlot disenchantSlot)
                    disenchantSlot.AllowedItemCodes = allowedItemCodes;
            }

            var itemBaseValues = DisenchantService.BuildBaseValueMap(shopConfig);

            sapi.Network.GetChannel(ChannelId).SendPacket(new OpenDisenchantGuiPacket
            {
                InventoryId = invId,
                CurrencyNameKey = currencyNameKey,
                CurrencyColor = currencyColor,
                CurrencyAmount = currencyAmount,
                AllowedItemCodes = allowedItemCodes.ToList(),
                ItemBaseValues = itemBaseValues,
            }, fromPlayer);
        }

        private void OnDisenchantRequest(IServerPlayer fromPlayer, DisenchantRequestMessage message)
        {
            if (fromPlayer?.InventoryManager == null) return;
            if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;

            if (!_inventoryShopIds.TryGetValue(message.InventoryId, out string shopId) || string.IsNullOrWhiteSpace(shopId))
            {
                QuestLog.Warning("system/errors", "[Disenchant] Request for unknown inventory {0} from {1}", message.InventoryId, fromPlayer.PlayerName);
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }

            IInventory inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inv == null)
            {
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }

            if (!ShopContextRegistry.TryGetHandler(shopId, out var handler) || handler == null)
            {
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }

            ShopConfig shopConfig = handler.GetShopConfig(shopId);
            if (shopConfig == null)
            {
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }

            // Validation is all-or-nothing. Every item is valued before any slot is touched, and
            // one item valued at 0 or less aborts the whole request with nothing removed. For
            // example, items worth 12 and 30 give a total of 42.
            var slotsToRemove = new List<(ItemSlot slot, int value)>();
            int computedTotalValue = 0;

            foreach (ItemSlot slot in inv)
            {
                if (slot == null || slot.Empty) continue;

                int value = DisenchantService.CalculateValue(shopConfig, slot.Itemstack);
                if (value <= 0)
                {
                    QuestLog.Warning("system/errors", "[Disenchant] {0} tried to disenchant invalid item {1} in {2}", fromPlayer.PlayerName, slot.Itemstack?.Collectible?.Code, message.InventoryId);
                    SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-nodisenchent");
                    return;
                }

                slotsToRemove.Add((slot, value));
                computedTotalValue += value;
            }

            if (slotsToRemove.Count == 0)
            {
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-empty");
                return;
            }

            string currencyId = shopConfig.currency;
            if (string.IsNullOrWhiteSpace(currencyId))
            {
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }

            // Slots are cleared only after every check above has passed and a currency id is
            // known; the slot contents are not returned here.
            foreach (var row in slotsToRemove)
            {
                var slot = row.slot;
                slot.Itemstack = null;
                slot.MarkDirty();
            }

            var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            if (progression == null)
            {
                QuestLog.Error("system/errors", "[Disenchant] PlayerProgressionSystem not found");
                SendResult(fromPlayer, false, 0, "", "brinevan:disenchant-error-failed");
                return;
            }
            progression.AddCurrency(fromPlayer.PlayerUID, currencyId, computedTotalValue);

            string currencyNameKey = shopConfig.localization?.currencyName ?? "";
            QuestLog.Important("players/player-rewards", "[Disenchant] {0} disenchanted {1} items for {2} {3}", fromPlayer.PlayerName, slotsToRemove.Count, computedTotalValue, currencyNameKey);

            if (!string.IsNullOrWhiteSpace(shopConfig.purchaseSound))
            {
                sapi.World.PlaySoundFor(new AssetLocation(shopConfig.purchaseSound), fromPlayer, 1f, 32f, 0.35f);
            }

            // After a success the server closes the inventory itself and drops the mapping. The
            // client then marks the dialog as applied and sends no close message.
            SendResult(fromPlayer, true, computedTotalValue, currencyNameKey, "");
            fromPlayer.InventoryManager.CloseInventory(inv);
            _inventoryShopIds.Remove(message.InventoryId);
        }

        /// <summary>
        /// Unlike a disenchant request, this does not require a mapping entry; any inventory the
        /// player has open under that id is emptied back to them and closed.
        /// </summary>
        private void OnCloseMessage(IServerPlayer fromPlayer, DisenchantCloseMessage message)
        {
            if (fromPlayer?.InventoryManager == null) return;
            if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;

            var inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
            if (inv == null) return;

            ReturnInventoryItems(fromPlayer, inv, true);
            _inventoryShopIds.Remove(message.InventoryId);
        }

        /// <summary>
        /// Each slot is emptied before its stack is handed over, so the stack is never in both
        /// places at once. When the player's inventory has no room, the stack is dropped as an item
        /// entity at the player's position.
        /// </summary>
        private void ReturnInventoryItems(IServerPlayer fromPlayer, IInventory inv, bool closeAfter)
        {
            if (inv == null) return;
            foreach (var slot in inv)
            {
                if (slot == null || slot.Empty) continue;
                var stack = slot.Itemstack;
                slot.Itemstack = null;
                slot.MarkDirty();
                if (!fromPlayer.InventoryManager.TryGiveItemstack(stack, true))
                {
                    fromPlayer.Entity?.World?.SpawnItemEntity(stack, fromPlayer.Entity.Pos.XYZ);
                }
            }
            if (closeAfter)
            {
                fromPlayer.InventoryManager.CloseInventory(inv);
            }
        }

        private void SendResult(IServerPlayer player, bool success, int amount, string currencyNameKey, string errorKey)
        {
            // Results carry no inventory id; the client decides where they go by which dialog is
            // open.
            sapi.Network.GetChannel(ChannelId).SendPacket(new DisenchantResultPacket
            {
                InventoryId = null,
                Success = success,
                Amount = amount,
                CurrencyNameKey = currencyNameKey,
                ErrorKey = errorKey
            }, player);
        }

        public static class DisenchantClientNetwork
        {
            public static void Init(Vintagestory.API.Client.ICoreClientAPI capi)
            {
                capi.Network.RegisterChannel(ChannelId)
                    .RegisterMessageType<OpenDisenchantGuiMessage>()
                    .RegisterMessageType<OpenDisenchantGuiPacket>()
                    .RegisterMessageType<DisenchantRequestMessage>()
                    .RegisterMessageType<DisenchantResultPacket>()
                    .RegisterMessageType<DisenchantCloseMessage>()
                    .SetMessageHandler<OpenDisenchantGuiPacket>(packet =>
                    {
                        // GUI work is queued onto the client main thread instead of running in the
                        // packet handler.
                        capi.Event.EnqueueMainThreadTask(() => OpenGui(capi, packet), "brinevan-open-disenchant");
                    })
                    .SetMessageHandler<DisenchantResultPacket>(packet =>
                    {
                        capi.Event.EnqueueMainThreadTask(() =>
                        {
                            // An open QuestSelectGui takes every result first; DisenchantGui only
                            // sees results when none is open. A null packet counts as a failure
                            // and shows the generic error.
                            var questSelect = FindQuestSelectGui(capi);
                            if (questSelect != null)
                            {
                                questSelect.OnDisenchantResult(packet);
                                return;
                            }

                            var gui = DisenchantGui.ActiveGui;
                            if (gui == null) return;
                            if (packet?.Success == true)
                                gui.ShowSuccess(packet.Amount, packet.CurrencyNameKey);
                            else
                                gui.ShowFailure(packet?.ErrorKey);
                        }, "brinevan-disenchant-result");
                    });
            }

            private static void OpenGui(Vintagestory.API.Client.ICoreClientAPI capi, OpenDisenchantGuiPacket packet)
            {
                if (packet == null) return;

                var questSelect = FindQuestSelectGui(capi);
                if (questSelect != null)
                {
                    questSelect.OnDisenchantInventoryReady(packet);
                    return;
                }

                // With no QuestSelectGui to take the inventory, the server still has it open with
                // a shop mapping, so the client asks the server to return its items and close it.
                // A send failure is only logged.
                if (!string.IsNullOrWhiteSpace(packet.InventoryId))
                {
                    try
                    {
                        capi.Network.GetChannel(ChannelId)
                            .SendPacket(new DisenchantCloseMessage { InventoryId = packet.InventoryId });
                    }
                    catch (Exception ex)
                    {
                        QuestLog.Warning("system/errors", "[DisenchantClientNetwork] failed to close orphan inventory: {0}", ex);
                    }
                }
            }

            private static QuestSelectGui FindQuestSelectGui(Vintagestory.API.Client.ICoreClientAPI capi)
            {
                var opened = capi.Gui.OpenedGuis;
                if (opened == null) return null;

                foreach (var dialog in opened)
                {
                    // Returns the first opened QuestSelectGui in the order the list gives.
                    if (dialog is QuestSelectGui gui && gui.IsOpened()) return gui;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// ProtoBuf serializes every public field of these message classes because of
    /// ImplicitFields.AllPublic.
    /// </summary>
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class OpenDisenchantGuiMessage
    {
        public string ShopId;
    }

    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class OpenDisenchantGuiPacket
    {
        public string InventoryId;
        public string CurrencyNameKey;
        public string CurrencyColor;
        public int CurrencyAmount;
        /// <summary>
        /// Sent as a list made from the set the server computed for the slots.
        /// </summary>
        public List<string> AllowedItemCodes;
        /// <summary>
        /// Base values per item code, built from the shop config by
        /// DisenchantService.BuildBaseValueMap.
        /// </summary>
        public Dictionary<string, float> ItemBaseValues;
    }

    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class DisenchantRequestMessage
    {
        public string InventoryId;
    }

    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class DisenchantResultPacket
    {
        /// <summary>
        /// Always sent as null by SendResult.
        /// </summary>
        public string InventoryId;
        public bool Success;
        public int Amount;
        public string CurrencyNameKey;
        public string ErrorKey;
    }

    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class DisenchantCloseMessage
    {
        public string InventoryId;
    }
}
