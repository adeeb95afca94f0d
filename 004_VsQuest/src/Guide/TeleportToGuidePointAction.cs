/*
 * Quest action that validates and pays for a teleport to a guide point, then hands off to
 * GuideTeleportEffects. It checks, in order, that the point exists, is available to the player and
 * has a position; each failure sends a localised chat message and stops. Both costs are checked
 * before either is taken, and currency is refunded if item removal then fails. The cooldown and
 * costs are applied here, before the charge hold starts. They therefore stand even if the later
 * callback skips the teleport.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Guide;
using VsQuest.Services;
using VsQuest.Systems.Reputation;

namespace VsQuest.Guide
{
    public class TeleportToGuidePointAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
        {
            if (sapi == null || player?.Entity == null || args == null || args.Length == 0) return;

            // Only the first argument is used, as the guide point id.
            string pointId = args[0];
            if (!GuidePointManager.TryGetPoint(pointId, out var point))
            {
                SendMessage(player, sapi, "guidepoints-not-found");
                return;
            }

            if (!GuidePointManager.IsAvailable(point, player, sapi, out var lockedReason))
            {
                // A reason supplied by the availability check is sent as the message key in place
                // of the generic one.
                SendMessage(player, sapi, lockedReason ?? "guidepoints-locked");
                return;
            }

            if (!GuidePointManager.TryGetPosition(point, out var pos))
            {
                SendMessage(player, sapi, "guidepoints-no-position");
                return;
            }

            string currency = GuidePointManager.GetCurrency(point);
            var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
            // The currency cost applies only when the cost is positive, a currency is named and
            // the progression system is loaded; otherwise no currency is checked or spent.
            bool currencyCheck = point.Cost > 0 && !string.IsNullOrWhiteSpace(currency) && progression != null;
            bool itemCheck = !string.IsNullOrWhiteSpace(point.ItemCost) && point.ItemCostCount > 0;

            if (currencyCheck && progression.GetCurrency(player.PlayerUID, currency) < point.Cost)
            {
                SendMessage(player, sapi, "guidepoints-no-money");
                return;
            }

            if (itemCheck && CountItem(player, point.ItemCost) < point.ItemCostCount)
            {
                SendMessage(player, sapi, "guidepoints-no-gear");
                return;
            }

            // SpendCurrency can still fail after the balance check, so its result is checked
            // separately.
            if (currencyCheck && !progression.SpendCurrency(player.PlayerUID, currency, point.Cost))
            {
                SendMessage(player, sapi, "guidepoints-no-money");
                return;
            }

            // Items are taken only after currency has been spent, so an item failure has to refund
            // the currency.
            if (itemCheck && !TryConsumeItem(player, point.ItemCost, point.ItemCostCount))
            {
                if (currencyCheck)
                {
                    progression.RefundCurrency(player.PlayerUID, currency, point.Cost);
                }

                SendMessage(player, sapi, "guidepoints-no-gear");
                return;
            }

            // The cooldown end is stored as Unix milliseconds; for example, CooldownSeconds = 60
            // gives now + 60000.
            long until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                         + (GuidePointManager.Config.CooldownSeconds * 1000L);
            var watched = player.Entity.WatchedAttributes;
            watched.SetLong("melnevio_teleport_cooldown_until", until);
            // Marking the path dirty is what sends the new value to clients with the entity's
            // watched attributes.
            watched.MarkPathDirty("melnevio_teleport_cooldown_until");
            // The player-variable copy of the cooldown is best effort: an error here is only
            // logged and does not stop the teleport.
            try
            {
                var variablesSys = sapi.ModLoader.GetModSystem<VariablesModSystem>(true);
                if (variablesSys != null)
                {
                    variablesSys.SetPlayerVariable(player.PlayerUID, "melnevio_teleport_cooldown_until", until.ToString());
                    sapi.Network.GetChannel("variable")?.SendPacket(variablesSys.VarData, player);
                }
            }
            catch (Exception ex)
            {
                sapi.Logger.Warning("[TeleportToGuidePointAction] Failed to sync cooldown: {0}", ex);
            }

            // The target is one block above the stored position and keeps the player's current
            // pitch and yaw.
            var target = new EntityPos
            {
                X = pos.X,
                Y = pos.Y + 1.0,
                Z = pos.Z,
                Dimension = point.Dimension,
                Pitch = player.Entity.Pos.Pitch,
                Yaw = player.Entity.Pos.Yaw
            };

            GuideTeleportEffects.Begin(sapi, player, point, target);
        }

        /// <summary>
        /// Payment is searched in this order: hotbar, backpack, then character inventory. A null
        /// inventory is skipped by the callers.
        /// </summary>
        private static IInventory[] PaymentInventories(IServerPlayer player) => new[]
        {
            player.InventoryManager.GetHotbarInventory(),
            player.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName),
            player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)
        };

        private static int CountItem(IServerPlayer player, string itemCode)
        {
            var code = new AssetLocation(itemCode);
            int count = 0;
            foreach (var inv in PaymentInventories(player))
            {
                if (inv == null) continue;
                foreach (var slot in inv)
                {
                    // Matches the exact collectible code and sums stack sizes across every
                    // matching slot.
                    if (slot?.Itemstack?.Collectible?.Code?.Equals(code) == true)
                    {
                        count += slot.Itemstack.StackSize;
                    }
                }
            }

            return count;
        }

        private static bool TryConsumeItem(IServerPlayer player, string itemCode, int count)
        {
            // A zero or negative count is treated as already paid.
            if (count <= 0) return true;
            var code = new AssetLocation(itemCode);
            var inventories = new[]
            {
                player.InventoryManager.GetHotbarInventory(),
                player.InventoryManager.GetOwnInventory(GlobalConstants.backpackInvClassName),
                player.InventoryManager.GetOwnInventory(GlobalConstants.characterInvClassName)
            };

            int remaining = count;
            foreach (var inv in inventories)
            {
                if (inv == null) continue;
                foreach (var slot in inv)
                {
                    if (slot?.Itemstack?.Collectible?.Code?.Equals(code) != true) continue;
                    // Drains slots in search order. For example, if 5 are needed and the slots
                    // hold 3 and 4, it takes 3 and then 2.
                    int take = Math.Min(remaining, slot.Itemstack.StackSize);
                    slot.TakeOut(take);
                    slot.MarkDirty();
                    remaining -= take;
                    if (remaining <= 0) return true;
                }
            }

            // False means the inventories held fewer than count matching items.
            return false;
        }

        private static void SendMessage(IServerPlayer player, ICoreServerAPI sapi, string langKey, params object[] args)
        {
            // Formats the language key in the player's own language.
            var msg = Lang.GetL(player.LanguageCode, langKey, args);
            player.SendMessage(GlobalConstants.GeneralChatGroup, msg, EnumChatType.Notification);
        }
    }
}
