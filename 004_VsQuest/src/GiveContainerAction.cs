/*
 * Gives the player a number of containers, each one filled with a liquid item. Items that do not
 * fit in the inventory are dropped at the player's position. The arguments are the container code,
 * the liquid item code and the count. A bad count, or a code that cannot be resolved, is logged
 * and stops the action before anything is given.
 */
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace VsQuest
{
    public class GiveContainerAction : PlayerActionBase
    {
        protected override int MinArgs => 3;

        protected override string ActionName => "givecontainer";

        protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
        {
            string containerCode = args[0];
            string liquidContentCode = args[1];

            if (!int.TryParse(args[2], out int amount))
            {
                QuestLog.Error("quests/quest-events", "[vsquest] Invalid amount '{0}' for 'givecontainer' action.", args[2]);
                return;
            }

            if (amount <= 0)
            {
                return;
            }

            // The container code is looked up as an item first and then as a block, so either kind
            // of collectible works.
            AssetLocation containerAsset = new AssetLocation(containerCode);
            CollectibleObject containerObject = sapi.World.GetItem(containerAsset) as CollectibleObject
                ?? sapi.World.GetBlock(containerAsset);
            if (containerObject == null)
            {
                QuestLog.Error("quests/quest-events", "[vsquest] Could not find container {0} for 'givecontainer' action.", containerCode);
                return;
            }

            AssetLocation liquidAsset = new AssetLocation(liquidContentCode);
            // The liquid is only looked up as an item and never as a block.
            Item liquidObject = sapi.World.GetItem(liquidAsset);
            if (liquidObject == null)
            {
                QuestLog.Error("quests/quest-events", "[vsquest] Could not find liquid content {0} for 'givecontainer' action.", liquidContentCode);
                return;
            }

            // Builds one stack per container. An amount of 3 gives three separate stacks of size
            // 1, each with its own contents attribute.
            for (int i = 0; i < amount; i++)
            {
                ItemStack stack = new ItemStack(containerObject, 1);
                TreeAttribute contentAttr = new TreeAttribute();
                // The content entry is stored as a one-element tree array under "ucontents", with
                // quantity 1 and makefull set to true.
                contentAttr.SetString("type", "item");
                contentAttr.SetString("code", liquidContentCode);
                contentAttr.SetFloat("quantity", 1f);
                contentAttr.SetBool("makefull", true);
                TreeArrayAttribute contentsAttr = new TreeArrayAttribute(new TreeAttribute[] { contentAttr });
                stack.Attributes["ucontents"] = contentsAttr;
                // The reward is logged before the give is attempted, so it is logged whether the
                // stack lands in the inventory or on the ground. The quest tag is added only when
                // QuestId is set.
                RewardLog.Received(player, "Quest action", RewardLog.Stack(stack) + " with " + liquidContentCode, string.IsNullOrEmpty(QuestId) ? null : "quest " + QuestId);
                if (!player.InventoryManager.TryGiveItemstack(stack))
                {
                    // When the inventory has no room, the filled container is spawned as an item
                    // entity at the player's position.
                    sapi.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ, null);
                }
            }
        }
    }
}
