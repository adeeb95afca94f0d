using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Sets or clears an active quest's custom description lang key and saves the
/// player's quests.
///
/// With two args: args[0] = quest id, args[1] = lang key. With one arg: the lang key
/// for the current quest. An empty key or "clear" removes the custom description.
/// </summary>
public class SetQuestDescriptionAction : PlayerActionBase
{
    protected override int MinArgs => 1;
    protected override string ActionName => "setquestdescription";

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
        // With one arg, the quest id comes from the executing quest. Args beyond the second are
        // ignored.
        var questId = args.Length >= 2 ? args[0] : QuestId;
        var customDescriptionLangKey = args.Length >= 2 ? args[1] : args[0];

        if (string.IsNullOrWhiteSpace(questId)) return;

        QuestSystem questSystem = QuestSystemCache.Get(sapi);
        var activeQuests = questSystem?.GetPlayerQuests(player.PlayerUID);
        // Only an active quest can be changed. An unknown or inactive quest id does nothing and
        // nothing is saved.
        var quest = activeQuests?.Find(q => q?.questId == questId);
        if (quest == null) return;

        // "clear" is matched case-sensitively, so "Clear" is stored as a lang key.
        quest.customDescriptionLangKey = string.IsNullOrWhiteSpace(customDescriptionLangKey) ||
                                          customDescriptionLangKey == "clear"
            ? null
            : customDescriptionLangKey;

        // The whole active list is saved back, not just this quest.
        questSystem.SavePlayerQuests(player.PlayerUID, activeQuests);
    }
}
