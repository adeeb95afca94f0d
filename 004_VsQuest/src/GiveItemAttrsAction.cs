/*
 * Gives the player one stack of an item or block, with custom attributes taken from key=value
 * arguments. The first argument is the code and the second is the stack size. Every later argument
 * is a pair handed to ApplyStackAttributes, which splits it. SetTyped then picks a string, int,
 * bool or double attribute for each value. Both helpers are static and work on any ItemStack.
 */
using System;
using System.Collections.Generic;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class GiveItemAttrsAction : PlayerActionBase
    {
        protected override int MinArgs => 2;

        protected override string ActionName => "giveitemattr";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string itemCode = args[0];
            if (!int.TryParse(args[1], out int amount))
            {
                QuestLog.Error("quests/quest-events", $"[vsquest] Invalid amount '{args[1]}' for '{ActionName}' action.");
                return;
            }

            var asset = new AssetLocation(itemCode);
            // As with containers, the item lookup comes first and the block lookup is the
            // fallback.
            var itemObject = sapi.World.GetItem(asset) as CollectibleObject
                ?? sapi.World.GetBlock(asset);

            if (itemObject == null)
            {
                QuestLog.Error("quests/quest-events", $"[vsquest] Could not find item or block {itemCode} for '{ActionName}' action.");
                return;
            }

            // The parsed amount is used directly as the stack size.
            var stack = new ItemStack(itemObject, amount);
            ApplyStackAttributes(stack, args);

            RewardLog.Received(player, "Quest action", RewardLog.Stack(stack), string.IsNullOrEmpty(QuestId) ? null : "quest " + QuestId);
            // Whatever does not fit is dropped at the player's position, and the player gets the
            // notice.
            if (!player.InventoryManager.TryGiveItemstack(stack))
            {
                sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
                sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:inventory-full-free-slots", 1), EnumChatType.Notification);
            }
        }

        internal static void ApplyStackAttributes(ItemStack stack, string[] args)
        {
            // The loop starts at index 2 to skip the code and the amount.
            for (int i = 2; i < args.Length; i++)
            {
                string pair = args[i];
                int sep = pair?.IndexOf('=') ?? -1;
                // Entries that are null, have no '=', or start with '=' (such as "flag" or "=5")
                // are skipped.
                if (sep <= 0) continue;
                string key = pair.Substring(0, sep);
                // Only the first '=' splits the pair, so "a=b=c" gives the key "a" and the value
                // "b=c".
                string value = pair.Substring(sep + 1);
                SetTyped(stack, key, value);
            }
        }

        internal static void SetTyped(ItemStack stack, string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return;
            // The "s:" prefix forces a string, so "s:42" stores the text "42" instead of an int.
            if (value.StartsWith("s:", StringComparison.Ordinal))
            {
                stack.Attributes.SetString(key, value.Substring(2));
                return;
            }
            // The order of checks decides the type: "5" becomes an int, "true" a bool and "1.5" a
            // double. Anything else falls through to a plain string.
            if (int.TryParse(value, out int iv))
            {
                stack.Attributes.SetInt(key, iv);
                return;
            }
            if (bool.TryParse(value, out bool bv))
            {
                stack.Attributes.SetBool(key, bv);
                return;
            }
            // The invariant culture makes "1.5" parse the same way in every locale. The Float
            // style also accepts exponents, so "1e3" fails as an int but is stored as the double
            // 1000.
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dv))
            {
                stack.Attributes.SetDouble(key, dv);
                return;
            }
            stack.Attributes.SetString(key, value);
        }
    }
}
