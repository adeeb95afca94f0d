using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Accepts the "addtraits" action name; Execute has no effect.
/// </summary>
public class AddTraitsAction : PlayerActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "addtraits";

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
    }
}
