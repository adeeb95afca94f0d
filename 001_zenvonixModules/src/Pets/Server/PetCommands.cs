/*
 * Defines the /pet chat command tree and turns each subcommand into a call on PetService, with
 * PetCatalog used for listings and species lookups. Subcommands acting on the caller need only the
 * chat privilege and a player caller. The admin subcommands also need controlserver and act on an
 * online player found by name. Each handler reads its arguments by position in the order given to
 * WithArgs, checks for the player, and converts the service's bool result into a localized success
 * or error message.
 */
using System.Linq;
using zenvonix.Modules.Pets.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace zenvonix.Modules.Pets.Server;

public class PetCommands
{
    private readonly ICoreServerAPI sapi;
    private readonly PetService service;
    private readonly PetCatalog catalog;

    public PetCommands(ICoreServerAPI sapi, PetService service, PetCatalog catalog)
    {
        this.sapi = sapi;
        this.service = service;
        this.catalog = catalog;
    }

    /// <summary>
    /// Matches an exact player name, ignoring case, against online players only; offline players
    /// cannot be targeted. A null or whitespace name returns null without searching, and if several
    /// names match, the first online one is used.
    /// </summary>
    private IServerPlayer? FindOnline(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return sapi.World.AllOnlinePlayers.FirstOrDefault(p =>
            p.PlayerName.Equals(name, System.StringComparison.OrdinalIgnoreCase)) as IServerPlayer;
    }

    public void Register()
    {
        // The chat privilege on the root applies to every subcommand, and the admin ones add
        // controlserver on top. Each handler indexes args.Parsers by the position in its WithArgs
        // list, so reordering arguments here requires changing those indexes. The sound
        // subcommand's WordRange accepts only "on" or "off".
        sapi.ChatCommands.Create("pet")
            .WithDescription(Lang.Get("zenvonix:pets-cmd-desc"))
            .RequiresPrivilege(Privilege.chat)
            .BeginSubCommand("list")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-list-desc"))
                .RequiresPlayer()
                .HandleWith(OnList)
            .EndSubCommand()
            .BeginSubCommand("equip")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-equip-desc"))
                .RequiresPlayer()
                .WithArgs(sapi.ChatCommands.Parsers.Word("petId"))
                .HandleWith(OnEquip)
            .EndSubCommand()
            .BeginSubCommand("unequip")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-unequip-desc"))
                .RequiresPlayer()
                .HandleWith(OnUnequip)
            .EndSubCommand()
            .BeginSubCommand("sound")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-sound-desc"))
                .RequiresPlayer()
                .WithArgs(sapi.ChatCommands.Parsers.WordRange("state", "on", "off"))
                .HandleWith(OnSound)
            .EndSubCommand()
            .BeginSubCommand("name")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-name-desc"))
                .RequiresPlayer()
                .WithArgs(sapi.ChatCommands.Parsers.Word("petId"), sapi.ChatCommands.Parsers.All("name"))
                .HandleWith(OnName)
            .EndSubCommand()
            // Admin
            .BeginSubCommand("unlock")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-unlock-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"))
                .HandleWith(OnUnlock)
            .EndSubCommand()
            .BeginSubCommand("lock")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-lock-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"))
                .HandleWith(OnLock)
            .EndSubCommand()
            .BeginSubCommand("unlockall")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-unlockall-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"))
                .HandleWith(OnUnlockAll)
            .EndSubCommand()
            .BeginSubCommand("unlockskin")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-unlockskin-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"), sapi.ChatCommands.Parsers.Word("skin"))
                .HandleWith(OnUnlockSkin)
            .EndSubCommand()
            .BeginSubCommand("unlockallskins")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-unlockallskins-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"))
                .HandleWith(OnUnlockAllSkins)
            .EndSubCommand()
            .BeginSubCommand("petxp")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-petxp-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"), sapi.ChatCommands.Parsers.Int("xp"))
                .HandleWith(OnPetXp)
            .EndSubCommand()
            .BeginSubCommand("level")
                .WithDescription("Set pet friendship level (runs level-ups, recolor unlocks and reveal chests; 1 = reset)")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(sapi.ChatCommands.Parsers.Word("playerName"), sapi.ChatCommands.Parsers.Word("petId"), sapi.ChatCommands.Parsers.Int("level"))
                .HandleWith(OnLevel)
            .EndSubCommand()
            .BeginSubCommand("catalog")
                .WithDescription(Lang.Get("zenvonix:pets-cmd-catalog-desc"))
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(OnCatalog)
            .EndSubCommand();
    }

    /// <summary>
    /// Builds one line per unlocked species as mark, species, optional quoted name, skin and
    /// whole-number happiness. For example, the active pet "cat" named Tom on its default skin with
    /// happiness 73.4 prints as *cat "Tom" (default) 73.
    /// </summary>
    private TextCommandResult OnList(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-only"));
        var state = service.GetState(player);
        if (state.Unlocked.Count == 0) return TextCommandResult.Success(Lang.Get("zenvonix:pets-empty"));
        var lines = state.Unlocked.Select(species =>
        {
            // An unlocked species may have no entry in Pets, so entry can be null. In that case
            // the name is left blank and happiness shows as 0.
            state.Pets.TryGetValue(species, out var entry);
            string name = string.IsNullOrEmpty(entry?.Name) ? "" : $" \"{entry!.Name}\"";
            // Happiness is recomputed from the stored value, its timestamp and the current
            // calendar hours using the configured decay per hour, rather than read directly.
            float hap = entry != null ? PetHappiness.Current(entry.Happiness, entry.HappyTs, sapi.World.Calendar.TotalHours, ZenvoNix.Config.Pets.HappinessDecayPerHour) : 0f;
            string mark = state.Active == species ? "*" : "";
            // A species with no explicit selection shows the catalog's default skin.
            string skin = state.Selected.TryGetValue(species, out var s) ? s : catalog.DefaultSkin(species);
            return $"{mark}{species}{name} ({skin}) {hap:F0}";
        });
        return TextCommandResult.Success(string.Join("\n", lines));
    }

    private TextCommandResult OnEquip(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-only"));
        // A missing argument becomes an empty string, and PetService decides whether it is valid.
        string petId = args.Parsers[0].GetValue() as string ?? "";
        // Any false result from Equip is reported with the not-unlocked message, whatever the
        // cause.
        if (!service.Equip(player, petId))
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-not-unlocked"));
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-equipped"));
    }

    private TextCommandResult OnUnequip(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-only"));
        service.Unequip(player);
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-unequipped"));
    }

    private TextCommandResult OnSound(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-only"));
        // Only "off" mutes. The parser allows just "on" or "off", so every other accepted value
        // unmutes.
        bool muted = (args.Parsers[0].GetValue() as string) == "off";
        // The flag sits in the player entity's watched attributes, which the game syncs to
        // clients, so no separate packet is needed.
        player.Entity.WatchedAttributes.SetBool("cyterexpet:soundoff", muted);
        return TextCommandResult.Success(Lang.Get(muted ? "zenvonix:pets-sound-off" : "zenvonix:pets-sound-on"));
    }

    private TextCommandResult OnName(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-only"));
        string petId = args.Parsers[0].GetValue() as string ?? "";
        // The All parser takes the rest of the input, so a name may contain spaces.
        string name = args.Parsers[1].GetValue() as string ?? "";
        if (!service.Rename(player, petId, name))
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-name-invalid"));
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-renamed"));
    }

    private TextCommandResult OnUnlock(TextCommandCallingArgs args)
    {
        // The player lookup runs before the petId is read, but a missing player is only rejected
        // after both arguments are taken.
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        // A unique pet already owned by another UID is refused. The message shows that owner's
        // last known name, or the raw UID when no player data exists. Unlocking again for the same
        // owner passes this check.
        string? owner = service.UniqueOwner(petId);
        if (owner != null && owner != player.PlayerUID)
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-unique-taken", petId, sapi.PlayerData.GetPlayerDataByUid(owner)?.LastKnownPlayername ?? owner));
        if (!service.Unlock(player, petId))
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-unknown-pet"));
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-unlocked", player.PlayerName, petId));
    }

    private TextCommandResult OnLock(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        // The Lock result is not inspected, and success is returned once the target player is
        // found.
        service.Lock(player, petId);
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-locked", player.PlayerName, petId));
    }

    private TextCommandResult OnUnlockAll(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        // Goes through every species group in the catalog and unlocks all species that are not
        // unique, so this command never assigns a unique pet. The individual Unlock results are
        // not counted or reported.
        foreach (var grp in catalog.BySpecies())
            if (!service.IsUnique(grp.Key)) service.Unlock(player, grp.Key); // unique pets are skipped
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-unlockall", player.PlayerName));
    }

    private TextCommandResult OnUnlockSkin(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        string skin = args.Parsers[2].GetValue() as string ?? "";
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        // All failures from UnlockSkin share one error message.
        if (!service.UnlockSkin(player, petId, skin, false))
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-unlockskin-fail"));
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-unlockskin", player.PlayerName, petId, skin));
    }

    private TextCommandResult OnUnlockAllSkins(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        // The given id is first resolved to a species, and the variants come from that species'
        // first catalog definition. An unresolvable id and an empty definition list both produce
        // the unknown-pet error.
        string? species = catalog.ResolveSpeciesId(petId);
        var def = species != null ? catalog.SpeciesDefs(species).FirstOrDefault() : null;
        if (def == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-unknown-pet"));
        int n = 0;
        // The "default" variant is skipped. n counts only the UnlockSkin calls that returned true,
        // so the reported number can be lower than the number of variants.
        foreach (var skin in def.Variants)
            if (skin != "default" && service.UnlockSkin(player, species!, skin, false)) n++;
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-unlockallskins", n, player.PlayerName, species!));
    }

    private TextCommandResult OnPetXp(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        // The Int parser's value is boxed, so it is cast to int?, and a null falls back to 0.
        int xp = args.Parsers[2].GetValue() as int? ?? 0;
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        if (!service.GrantFriendship(player, petId, xp))
            return TextCommandResult.Error(Lang.Get("zenvonix:pets-msg-petxp-fail"));
        return TextCommandResult.Success(Lang.Get("zenvonix:pets-admin-petxp", xp, player.PlayerName, petId));
    }

    private TextCommandResult OnLevel(TextCommandCallingArgs args)
    {
        var player = FindOnline(args.Parsers[0].GetValue() as string);
        string petId = args.Parsers[1].GetValue() as string ?? "";
        // The level is passed on unchanged. According to the error text below, levels below 1 and
        // pets that are unknown or not unlocked are what make the service return false.
        int level = args.Parsers[2].GetValue() as int? ?? 0;
        if (player == null) return TextCommandResult.Error(Lang.Get("zenvonix:pets-player-not-found"));
        if (!service.SetFriendshipLevel(player, petId, level))
            return TextCommandResult.Error($"Failed: pet '{petId}' unknown/not unlocked for {player.PlayerName}, or level < 1");
        return TextCommandResult.Success($"{player.PlayerName}: {petId} friendship level set to {level}");
    }

    private TextCommandResult OnCatalog(TextCommandCallingArgs args)
    {
        // Lists every catalog definition ordered by SortOrder, then by PetId, and shows the
        // movement enum name in lower case. For example, a definition might print as cat_black
        // [cat/black, ground].
        var lines = catalog.All.OrderBy(d => d.SortOrder).ThenBy(d => d.PetId)
            .Select(d => $"{d.PetId} [{d.Species}/{d.Variant}, {d.Movement.ToString().ToLowerInvariant()}]");
        return TextCommandResult.Success(string.Join("\n", lines));
    }
}
