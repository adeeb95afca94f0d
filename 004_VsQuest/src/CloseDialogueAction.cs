using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Dialog-only utility action ("closedialogue"). No-op for quest execution.
/// </summary>
public class CloseDialogueAction : PlayerActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "closedialogue";

    /// <summary>
    /// Empty, so listing this action in a quest has no effect.
    /// </summary>
    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
    }
}
