/*
 * Builds the reply to a text command that lists registered action items. It gives one line per
 * registry key, ordered by key, with the item's name appended when it has one. If the registry is
 * null or empty, it gives a fixed notice instead.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest
{
    public class QuestActionItemsCommandHandler
    {
        private readonly ItemSystem itemSystem;

        public QuestActionItemsCommandHandler(ItemSystem itemSystem)
        {
            this.itemSystem = itemSystem;
        }

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            if (itemSystem?.ActionItemRegistry == null || itemSystem.ActionItemRegistry.Count == 0)
            {
                // An empty or missing registry is still reported as a success, not a command
                // error.
                return TextCommandResult.Success("No action items registered.");
            }

            var lines = itemSystem.ActionItemRegistry
                .OrderBy(kvp => kvp.Key)
                .Select(kvp =>
                {
                    var item = kvp.Value;
                    // For a key "torch" with item name "Sun Torch", the line becomes "torch - Sun
                    // Torch". A null item or an empty name leaves just "torch".
                    var descriptor = string.IsNullOrEmpty(item?.name) ? "" : " - " + item.name;
                    return kvp.Key + descriptor;
                })
                .ToArray();

            return TextCommandResult.Success(string.Join("\n", lines));
        }
    }
}
