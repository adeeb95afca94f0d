/*
 * Registers a server-only /playersize command, limited to the controlserver privilege, that reads
 * or sets a float stored under the entitySize key in an online player's watched attributes.
 * Leaving out the size argument keeps it at NaN, which turns the call into a query. A given size
 * is range-checked and then written. The reply wording depends on whether the player's entity has
 * a behavior whose type is named PlayerSkinBehavior.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.API.Datastructures;
using zenvonix.Core;

namespace zenvonix.Modules.PlayerSize;

public class PlayerSizeModule : IModule
{
    private const string LangPrefix = "zenvonix:";
    private const string EntitySizeAttrKey = "entitySize";
    /// <summary>
    /// These bounds are inclusive for a set size: 0.1 and 5.0 are accepted, while 0.09 and 5.01 are
    /// rejected.
    /// </summary>
    private const float MinSize = 0.1f;
    private const float MaxSize = 5.0f;

    private ICoreServerAPI? _sapi;

    public string Name => "PlayerSize";

    public void Initialize(HarmonyLib.Harmony harmony, ICoreAPI api)
    {
        // On a client API the module does nothing, so _sapi stays null and the command exists only
        // on the server.
        if (api is not ICoreServerAPI sapi) return;

        _sapi = sapi;

        sapi.ChatCommands
            .Create("playersize")
            .WithDescription(Lang.Get($"{LangPrefix}playersize-cmd-desc"))
            .RequiresPrivilege(Privilege.controlserver)
            .WithArgs(
                sapi.ChatCommands.Parsers.Word("playerName"),
                sapi.ChatCommands.Parsers.OptionalFloat("size", float.NaN)
            )
            .HandleWith(OnPlayerSize);
    }

    public void Dispose(HarmonyLib.Harmony harmony)
    {
    }

    private TextCommandResult OnPlayerSize(TextCommandCallingArgs args)
    {
        var playerName = args.Parsers[0].GetValue() as string;
        // NaN is the parser default for a missing size and signals a report instead of a write. A
        // parsed value that is not a float also becomes NaN.
        float size = args.Parsers[1].GetValue() is float f ? f : float.NaN;

        if (string.IsNullOrWhiteSpace(playerName))
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}playersize-cmd-error-player"));

        // Only online players are searched, by exact case-insensitive name, so "alice" finds
        // "Alice". A match that is not an IServerPlayer, or has no entity, gets the offline error.
        var target = _sapi!.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase)) as IServerPlayer;
        if (target?.Entity == null)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}playersize-cmd-error-offline", playerName));

        var watchedAttrs = target.Entity.WatchedAttributes;

        if (float.IsNaN(size))
        {
            // A player who was never resized has no such attribute and reports 1. The "0.###"
            // format prints 1.25 as 1.25 and 1.0 as 1.
            float current = watchedAttrs.GetFloat(EntitySizeAttrKey, 1.0f);
            return TextCommandResult.Success(Lang.Get($"{LangPrefix}playersize-cmd-current", playerName, current.ToString("0.###")));
        }

        if (size < MinSize || size > MaxSize)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}playersize-cmd-error-range", MinSize.ToString("0.#"), MaxSize.ToString("0.#")));

        watchedAttrs.SetFloat(EntitySizeAttrKey, size);
        // Marking the path dirty flags the changed watched attribute so the new value is sent out.
        watchedAttrs.MarkPathDirty(EntitySizeAttrKey);

        // The size is stored either way; only the reply text changes. Null sided properties or a
        // null behavior list count as no such behavior.
        bool hasPlayerSkin = target.Entity.SidedProperties?.Behaviors?.Any(b => b?.GetType().Name == "PlayerSkinBehavior") == true;

        return hasPlayerSkin
            ? TextCommandResult.Success(Lang.Get($"{LangPrefix}playersize-cmd-success", playerName, size.ToString("0.###")))
            : TextCommandResult.Success(Lang.Get($"{LangPrefix}playersize-cmd-success-nopml", playerName, size.ToString("0.###")));
    }
}
