/*
 * Shows a quest giver's quest list to the player. It looks up the message's quest giver entity,
 * then has that entity's quest-giver behavior send the quest info to the player's entity.
 */
using Vintagestory.API.Server;

namespace VsQuest;

public class OpenQuestsAction : EntityActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "openquests";

    protected override void ExecuteAction(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
    {
        var questGiver = sapi.World.GetEntityById(message.questGiverId);

        // A missing entity or behavior ends the action silently, with no error or log.
        if (questGiver == null)
        {
            return;
        }

        var questGiverBehavior = questGiver.GetBehavior<EntityBehaviorQuestGiver>();

        if (questGiverBehavior == null)
        {
            return;
        }

        // Optional first arg selects the quest list to show.
        int questListId = 0;
        // An absent or non-numeric first arg keeps list 0; for example, "2" selects list 2.
        if (args != null && args.Length > 0 && int.TryParse(args[0], out int parsedQuestListId))
        {
            questListId = parsedQuestListId;
        }

        if (byPlayer.Entity != null)
        {
            questGiverBehavior.SendQuestInfoMessageToClient(sapi, byPlayer.Entity, false, questListId);
        }
    }
}
