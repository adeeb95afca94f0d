using Vintagestory.API.Server;

namespace VsQuest.Achievements;

/// <summary>
/// Quest outcome action that unlocks an achievement via AchievementSystem.AdminUnlock.
/// Args[0]: achievement ID
/// </summary>
public class UnlockAchievementAction : IQuestAction
{
    public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
    {
        // A missing achievement ID or player does nothing; the ID is passed to AdminUnlock as
        // given.
        if (args is not { Length: >= 1 } || player == null) return;

        var system = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
        system?.AdminUnlock(player, args[0], true);
    }
}


/// <summary>
/// Quest outcome action that fires an achievement event (e.g. HasItem) for the given player.
/// Args[0]: event type       (e.g. "HasItem")
/// Args[1]: item/block code  (e.g. "game:ingot-metal:copper")
/// Args[2]: quantity         (optional, defaults to 1)
/// </summary>
public class FireAchievementEventAction : IQuestAction
{
    public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer player, string[] args)
    {
        if (args is not { Length: >= 1 } || player == null) return;

        var system = sapi.ModLoader.GetModSystem<AchievementSystem>(true);
        if (system == null) return;

        var    type     = args[0];
        var    code     = args.Length > 1 ? args[1] : null;
        // A missing or non-numeric quantity falls back to 1.
        int    quantity = args.Length > 2 && int.TryParse(args[2], out var q) ? q : 1;

        // The code may be null when only an event type is given.
        system.FireEvent(player, new TrackerEvent { Type = type, Code = code, Quantity = quantity });
    }
}
