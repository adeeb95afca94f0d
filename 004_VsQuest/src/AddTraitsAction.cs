using System.Linq;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest;

/// <summary>
/// The "addtraits" action: adds each arg as a trait name to the player's extra traits (the list
/// "removetraits" takes them from again).
/// </summary>
public class AddTraitsAction : PlayerActionBase
{
    protected override int MinArgs => 0;
    protected override string ActionName => "addtraits";

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
        var traits = player.Entity.WatchedAttributes.GetStringArray("extraTraits", new string[] { }).ToHashSet();
        args.Foreach(trait => traits.Add(trait));
        player.Entity.WatchedAttributes.SetStringArray("extraTraits", traits.ToArray());
    }
}
