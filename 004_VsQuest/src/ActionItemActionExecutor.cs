using System.Collections.Generic;
using ArcanumLib.Actions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Executes a list of quest <see cref="ActionDescriptor"/>s directly, without touching the
    /// QuestGiverBehavior dialogue path.
    ///
    /// Each descriptor's <c>Id</c> is looked up in <see cref="QuestSystem.ActionRegistry"/>; the
    /// action's <c>Args</c> are passed to the action together with a
    /// <see cref="QuestAcceptedMessage"/> built for the player.
    /// </summary>
    public class ActionItemActionExecutor
    {
        private readonly QuestSystem questSystem;
        private readonly ICoreServerAPI sapi;

        public ActionItemActionExecutor(QuestSystem questSystem, ICoreServerAPI sapi)
        {
            this.questSystem = questSystem;
            this.sapi = sapi;
        }

        /// <summary>
        /// Run every ActionDescriptor in <paramref name="actions"/> against <paramref name="player"/>.
        /// <paramref name="attributes"/> is not used.
        /// <paramref name="sourceQuestId"/> is passed on as the quest id; pass null when the
        /// item has no quest tie.
        /// Returns true if at least one action was found and executed.
        /// </summary>
        public bool Execute(IServerPlayer player, ITreeAttribute attributes, List<ActionDescriptor> actions, string sourceQuestId)
        {
            // A null player or an empty list runs nothing and returns false.
            if (player == null || actions == null || actions.Count == 0) return false;

            bool ranAny = false;
            foreach (var action in actions)
            {
                if (action == null) continue;
                // Unknown ids are skipped without error and do not count toward the result.
                if (!questSystem.ActionRegistry.TryGetValue(action.Id, out var handler)) continue;

                // A new message is built for each action. questGiverId holds the player's own
                // entity id.
                var ctx = new QuestAcceptedMessage
                {
                    questGiverId = player.Entity.EntityId,
                    questId = sourceQuestId
                };

                // An exception here stops all later actions in the list.
                handler.Execute(sapi, ctx, player, action.Args);
                // Set once the handler has been called, whatever the handler did.
                ranAny = true;
            }
            return ranAny;
        }
    }
}
