/*
 * Quest actions that run on the server for one player. One counts the empty slots in the player's
 * inventories and warns by chat when there are fewer than the number asked for. The counting
 * helper is public and static, so it works without an action instance.
 */
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class CheckInventorySpaceAction : PlayerActionBase
    {
        protected override int MinArgs => 1;

        protected override string ActionName => "checkinventoryspace";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            // A first argument that is not a number is logged, and the action stops without
            // sending any message.
            if (!int.TryParse(args[0], out int slots))
            {
                QuestLog.Error("quests/quest-events", "[vsquest] Invalid slots '" + args[0] + "' for 'checkinventoryspace' action.");
                return;
            }

            // A request for zero or fewer slots is always met, so nothing is counted.
            if (slots <= 0)
            {
                return;
            }

            int freeSlots = CountFreeSlots(player);
            // The action only warns and never blocks anything. For example, 2 free slots against a
            // request of 3 sends the notice with 3 filled in.
            if (freeSlots < slots)
            {
                sapi.SendMessage(player, GlobalConstants.GeneralChatGroup, Lang.Get("brinevan:inventory-full-free-slots", slots), EnumChatType.Notification);
            }
        }

        /// <summary>
        /// Sums the empty slots in every inventory except the one whose class name is "creative".
        /// Returns 0 when the player or its inventory manager is null.
        /// </summary>
        public static int CountFreeSlots(IServerPlayer player)
        {
            if (player?.InventoryManager == null)
            {
                return 0;
            }

            int freeSlots = 0;
            foreach (var inv in player.InventoryManager.Inventories.Values)
            {
                if (inv == null || inv.ClassName == "creative")
                {
                    continue;
                }
                for (int i = 0; i < inv.Count; i++)
                {
                    var slot = inv[i];
                    // A null slot is not counted, because comparing null with true is false.
                    if (slot?.Empty == true)
                    {
                        freeSlots++;
                    }
                }
            }

            return freeSlots;
        }
    }

    public class ConsumeActionItemAction : PlayerActionBase
    {
        protected override int MinArgs => 0;

        protected override string ActionName => "consumeactionitem";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
        }
    }
}
