/*
 * Defines the "checkobjective" player action, which accepts zero arguments and performs no work
 * when executed.
 */
namespace VsQuest;

public class CheckObjectiveAction : PlayerActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "checkobjective";

    protected override void Execute(Vintagestory.API.Server.ICoreServerAPI sapi, Vintagestory.API.Server.IServerPlayer player, string[] args)
    {
    }
}
