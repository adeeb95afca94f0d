using Vintagestory.API.Server;
using VsQuest.Systems.PrivateShop;

namespace VsQuest;

/// <summary>
/// Opens an NPC's private shop for the player. Arg 1 is the shop id; the message's
/// quest giver is passed along to the shop network handler.
/// </summary>
public class OpenPrivateShopAction : IQuestAction
{
    /// <summary>
    /// Resolved on first use and then kept for this instance. A null result is looked up again on
    /// the next call.
    /// </summary>
    private QuestSystem questSystem;

    public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
    {
        if (sapi == null || byPlayer == null) return;

        if (args == null || args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
        {
            QuestLog.Warning("quests/quest-events",
                "[privateshop] 'openprivateshop' action requires a shop id arg.");
            return;
        }

        // The shop id is passed untrimmed.
        string shopId = args[0];
        questSystem ??= QuestSystemCache.Get(sapi);
        PrivateShopNetworkHandler networkHandler = questSystem?.PrivateShopNetworkHandler;
        PrivateShopSystem shopSystem = questSystem?.PrivateShopSystem;
        if (networkHandler == null || shopSystem == null)
        {
            QuestLog.Warning("quests/quest-events", "[privateshop] system not initialized, ignoring open request.");
            return;
        }

        // Without a message, the quest giver id sent is 0.
        long questGiverId = message?.questGiverId ?? 0;
        networkHandler.OpenShopForPlayer(byPlayer, shopId, questGiverId);
    }
}
