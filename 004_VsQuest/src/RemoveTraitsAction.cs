/*
 * Removes each arg from the player's "extraTraits" array by way of a set, so absent names are
 * ignored and duplicate entries collapse.
 */
using System.Linq;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace VsQuest;

public class RemoveTraitsAction : PlayerActionBase
{
    /// <summary>
    /// At least one trait name must be given.
    /// </summary>
    protected override int MinArgs => 1;
    protected override string ActionName => "removetraits";

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer byPlayer, string[] args)
    {
        var traits = byPlayer.Entity.WatchedAttributes.GetStringArray("extraTraits", new string[] { }).ToHashSet();
        args.Foreach(trait => traits.Remove(trait));
        byPlayer.Entity.WatchedAttributes.SetStringArray("extraTraits", traits.ToArray());
    }
}
