/*
 * Registers the /mount chat command and its subcommands, all of which pass their work to the
 * shared MountService or read the MountCatalog. Any player may use summon, which toggles the
 * caller's mount. Unlock, lock and skin need server control rights and act on an online player
 * looked up by name. Unique lists who holds each unique skin of one mount.
 */
using System.Linq;
using zenvonix.Modules.Mounts.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Mounts.Server;

public class MountCommands
{
    private readonly ICoreServerAPI sapi;
    private readonly MountService service;
    private readonly MountCatalog catalog;

    public MountCommands(ICoreServerAPI sapi, MountService service, MountCatalog catalog)
    {
        this.sapi = sapi;
        this.service = service;
        this.catalog = catalog;
    }

    /// <summary>
    /// Player names are matched case-insensitively against online players only, and the first match
    /// wins. A blank or null name returns null without searching.
    /// </summary>
    private IServerPlayer? FindOnline(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : sapi.World.AllOnlinePlayers.FirstOrDefault(p => p.PlayerName.Equals(name, System.StringComparison.OrdinalIgnoreCase)) as IServerPlayer;

    public void Register()
    {
        var parsers = sapi.ChatCommands.Parsers;
        // The root needs only chat privilege, while every subcommand except summon adds
        // controlserver. If summon gets no mountId, it passes an empty string to Toggle.
        sapi.ChatCommands.Create("mount")
            .WithDescription(Lang.Get("zenvonix:mount-cmd-desc"))
            .RequiresPrivilege(Privilege.chat)

            .BeginSubCommand("summon")
                .WithDescription(Lang.Get("zenvonix:mount-cmd-summon-desc"))
                .RequiresPlayer()
                .WithArgs(parsers.OptionalWord("mountId"))
                .HandleWith(a => { service.Toggle((IServerPlayer)a.Caller.Player, (a[0] as string) ?? ""); return TextCommandResult.Success(); })
            .EndSubCommand()

            .BeginSubCommand("unlock")
                .WithDescription(Lang.Get("zenvonix:mount-cmd-unlock-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Word("playerName"), parsers.Word("mountId"), parsers.OptionalWordRange("mode", "unique", "first"))
                .HandleWith(a =>
                {
                    var p = FindOnline(a[0] as string);
                    if (p == null) return TextCommandResult.Error("Player not online");
                    // The third argument is true when mode is "unique" or "first". An omitted mode
                    // arrives as null and gives false.
                    return service.Unlock(p, (string)a[1], (a[2] as string) is "unique" or "first")
                        ? TextCommandResult.Success($"{p.PlayerName}: {a[1]} unlocked")
                        : TextCommandResult.Error("Unknown mount");
                })
            .EndSubCommand()

            .BeginSubCommand("lock")
                .WithDescription(Lang.Get("zenvonix:mount-cmd-lock-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Word("playerName"), parsers.Word("mountId"))
                .HandleWith(a =>
                {
                    var p = FindOnline(a[0] as string);
                    if (p == null) return TextCommandResult.Error("Player not online");
                    // Any false result from Lock is reported as "not owned".
                    return service.Lock(p, (string)a[1]) ? TextCommandResult.Success("ok") : TextCommandResult.Error("Player does not own it");
                })
            .EndSubCommand()

            .BeginSubCommand("skin")
                .WithDescription(Lang.Get("zenvonix:mount-cmd-skin-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Word("playerName"), parsers.Word("mountId"), parsers.Word("skin"))
                .HandleWith(a =>
                {
                    var p = FindOnline(a[0] as string);
                    if (p == null) return TextCommandResult.Error("Player not online");
                    // A single false result stands for several causes, so the error message lists
                    // them all.
                    return service.UnlockSkin(p, (string)a[1], (string)a[2])
                        ? TextCommandResult.Success("ok")
                        : TextCommandResult.Error("Unknown/unique/already owned skin, or the player has no such mount");
                })
            .EndSubCommand()

            .BeginSubCommand("unique")
                .WithDescription(Lang.Get("zenvonix:mount-cmd-unique-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(parsers.Word("mountId"))
                .HandleWith(a =>
                {
                    var def = catalog.Get((string)a[0]);
                    if (def == null) return TextCommandResult.Error("Unknown mount");
                    // Each unique skin of the mount becomes one "skin: holder" line.
                    var lines = def.UniqueSkins.Select(s =>
                    {
                        string? owner = service.UniqueSkinOwner(def.MountId, s);
                        // An owner UID is shown as its last known player name, or as the raw UID
                        // if no player data exists. An unclaimed skin shows a dash.
                        string name = owner != null ? (sapi.PlayerData.GetPlayerDataByUid(owner)?.LastKnownPlayername ?? owner) : "—";
                        return s + ": " + name;
                    });
                    // A mount with no unique skins gives a success with empty text.
                    return TextCommandResult.Success(string.Join("\n", lines));
                })
            .EndSubCommand();
    }
}
