using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Unlocks a rune for the player who activated the quest. Arg 1 is the rune's id.
/// </summary>
public class UnlockAspectQuestAction : IQuestAction
{
    public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
    {
        // Only args[0] is read, trimmed. A missing or blank id, or no RuneSystem, makes this a
        // silent no-op.
        if (args == null || args.Length < 1 || string.IsNullOrWhiteSpace(args[0])) return;

        RuneSystem runeSystem = sapi.ModLoader.GetModSystem<RuneSystem>();
        if (runeSystem == null) return;

        runeSystem.UnlockRune(byPlayer, args[0].Trim());
    }
}
