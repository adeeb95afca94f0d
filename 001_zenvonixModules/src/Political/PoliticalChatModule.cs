/*
 * Wires /combat (alias /pvp) chat commands on the server to political status held in PoliticalApi.
 * Online players go through PoliticalPlayerManager, and offline players go straight to
 * PoliticalApi's offline admin call. A player's bare /combat either leaves or only shows a
 * warning. Joining takes /combat yes, which asks the manager for permanent status. The admin
 * subcommand adds, permanently adds or removes a known player by name. PoliticalApi may load after
 * this module, so each handler checks PoliticalApi.IsInitialized at call time, and every
 * PlayerNowPlaying event re-applies status.
 */
using System;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using zenvonix.Core;
using CyterexServerMods.Modules.Chat.PoliticalChat;

namespace zenvonix.Modules.Political;

public class PoliticalChatModule : IModule
{
    private const string LangPrefix = "zenvonix:";

    private ICoreServerAPI? _sapi;
    private Harmony? _harmony;
    private PoliticalPlayerManager? _playerManager;

    public string Name => "PoliticalChat";

    /// <summary>
    /// The Harmony instance is stored before the side check, so it is kept on clients too;
    /// everything after this point is server-only.
    /// </summary>
    public void Initialize(Harmony harmony, ICoreAPI api)
    {
        _harmony = harmony;

        if (api.Side != EnumAppSide.Server) return;

        InitializeServer(api);
    }

    private void InitializeServer(ICoreAPI api)
    {
        _sapi = (ICoreServerAPI)api;
        _playerManager = new PoliticalPlayerManager(_sapi);

        RegisterCommands();

        _sapi.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        _sapi.Event.PlayerDisconnect += OnPlayerDisconnect;

        // This check only selects the log message; initialization goes ahead either way.
        if (PoliticalApi.IsInitialized)
        {
            api.Logger.Notification("[PoliticalChatModule] Initialized with PoliticalApi integration");
        }
        else
        {
            api.Logger.Notification("[PoliticalChatModule] Initialized (PoliticalApi not yet loaded, will use when available)");
        }
    }

    public void Dispose(Harmony harmony)
    {
        // _sapi is set only by server initialization, so on a client there are no handlers to
        // unsubscribe.
        if (_sapi != null)
        {
            _sapi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            _sapi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }
    }

    private void RegisterCommands()
    {
        if (_sapi == null) return;

        // The root command, "yes" and "admin" each have their own handler. "yes" requires a player
        // caller, and "admin" requires controlserver and takes a name and an action word.
        _sapi.ChatCommands.Create("combat")
            .WithAlias("pvp")
            .WithDescription(Lang.Get($"{LangPrefix}political-cmd-combat-desc"))
            .RequiresPrivilege(Privilege.chat)
            .HandleWith(OnPoliticsCommand)
            .BeginSubCommand("yes")
            .WithDescription(Lang.Get($"{LangPrefix}political-cmd-combat-yes-desc"))
            .RequiresPlayer()
            .HandleWith(OnPoliticsConfirmCommand)
            .EndSubCommand()
            .BeginSubCommand("admin")
            .WithDescription(Lang.Get($"{LangPrefix}political-cmd-combat-admin-desc"))
            .RequiresPrivilege(Privilege.controlserver)
            .WithArgs(
                _sapi.ChatCommands.Parsers.Word("playerName"),
                _sapi.ChatCommands.Parsers.Word("action")
            )
            .HandleWith(OnPoliticsAdminCommand)
            .EndSubCommand();
    }

    private TextCommandResult OnPoliticsCommand(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-player-not-found"));

        if (_playerManager == null)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));

        if (!PoliticalApi.IsInitialized)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));

        // The status counts the player as in if either the participant flag or the political flag
        // is set, so a half-joined player can still leave.
        bool isPolitical = _playerManager.GetPlayerPoliticalStatus(player.PlayerUID);

        if (isPolitical)
        {
            // Permanent participants cannot leave on their own; the admin disable action removes
            // them without checking permanence.
            if (_playerManager.IsPlayerPermanent(player.PlayerUID))
            {
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-leave-permanent"));
            }

            _playerManager.RemovePolitical(player.PlayerUID);
            return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-leave-success"));
        }
        else
        {
            // When the player is not in, nothing changes here; only the warning text is returned,
            // and joining happens only through the yes subcommand.
            return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-join-warning"));
        }
    }

    private TextCommandResult OnPoliticsConfirmCommand(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-player-not-found"));

        if (_playerManager == null)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));

        if (!PoliticalApi.IsInitialized)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));

        // Both flags must be set for the player to count as already joined. If only one is set,
        // EnsurePolitical fills in the missing one.
        bool isPolitical = _playerManager.IsPlayerPolitical(player.PlayerUID);
        bool isParticipant = _playerManager.IsPoliticalParticipant(player.PlayerUID);

        if (isPolitical && isParticipant)
        {
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-already-joined"));
        }

        // The permanent setting only takes effect if the political flag was not set yet, because
        // EnsurePolitical skips SetPlayerPolitical otherwise.
        _playerManager.EnsurePolitical(player.PlayerUID, permanent: true);
        return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-join-success"));
    }

    private TextCommandResult OnPoliticsAdminCommand(TextCommandCallingArgs args)
    {
        if (_sapi == null)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-server-unavailable"));

        if (!PoliticalApi.IsInitialized)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));

        var playerName = args.Parsers[0].GetValue() as string;
        // Lower-casing first makes the action words case-insensitive, so "ON" becomes "on" and
        // then "enable".
        var action = (args.Parsers[1].GetValue() as string)?.ToLowerInvariant();

        if (string.IsNullOrEmpty(playerName) || string.IsNullOrEmpty(action))
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-admin-usage"));

        // Maps the aliases onto three canonical actions. Unknown words pass through unchanged and
        // are rejected by the next check; for example, "toggle" gives the usage error.
        action = action switch
        {
            "on" or "add" or "enable" => "enable",
            "off" or "remove" or "disable" => "disable",
            "perm" or "permanent" => "permanent",
            _ => action
        };

        if (action != "enable" && action != "disable" && action != "permanent")
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-admin-usage"));

        // Uses the player list from the OnlinePlayerCache service when ArcanumServices supplies
        // one, and otherwise the world's online players.
        var players = ArcanumLib.Core.ArcanumServices.Get<ArcanumLib.Common.OnlinePlayerCache>()?.All ?? _sapi.World.AllOnlinePlayers;
        var targetPlayer = players.FirstOrDefault(p =>
            p.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase)) as IServerPlayer;

        // With no online match, the search moves to every player the world knows, including
        // offline ones. The change is then applied through PoliticalApi's offline admin call,
        // using the stored UID and name.
        if (targetPlayer == null)
        {
            var allPlayers = _sapi.World.AllPlayers;
            var anyPlayer = allPlayers.FirstOrDefault(p =>
                p.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
            
            if (anyPlayer == null)
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-player-not-found-byname", playerName));

            return HandleOfflinePlayerAdmin(anyPlayer.PlayerUID, anyPlayer.PlayerName, action);
        }

        // This uses the either-flag status. As a result, enable on a half-joined player reports
        // "already in", and permanent cannot be added to someone who is already in.
        bool isPolitical = _playerManager?.GetPlayerPoliticalStatus(targetPlayer.PlayerUID) ?? false;

        switch (action)
        {
            case "enable":
            case "permanent":
                if (isPolitical)
                    return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-player-already-in", playerName));

                // The permanent suffix is appended to the success text only for the permanent
                // action.
                bool addPerm = action == "permanent";
                _playerManager?.EnsurePolitical(targetPlayer.PlayerUID, addPerm);
                return TextCommandResult.Success(
                    Lang.Get($"{LangPrefix}political-admin-add", playerName) +
                    (addPerm ? Lang.Get($"{LangPrefix}political-admin-permanent-suffix") : ""));

            case "disable":
                if (!isPolitical)
                    return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-player-not-in", playerName));

                // Removal ignores permanence, so admins can remove players who cannot leave by
                // themselves.
                _playerManager?.RemovePolitical(targetPlayer.PlayerUID);
                return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-admin-remove", playerName));

            default:
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-admin-usage"));
        }
    }

    private TextCommandResult HandleOfflinePlayerAdmin(string playerUid, string playerName, string action)
    {
        if (!PoliticalApi.IsInitialized)
            return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-api-unavailable"));

        switch (action)
        {
            case "enable":
            case "permanent":
                // A false return from the offline call is reported to the admin as the system
                // being unavailable.
                if (!PoliticalApi.AdminSetOfflinePlayerPoliticalStatus(playerUid, playerName, true, action == "permanent"))
                    return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));
                return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-admin-offline-add", playerName) + 
                    (action == "permanent" ? Lang.Get($"{LangPrefix}political-admin-permanent-suffix") : ""));

            case "disable":
                if (!PoliticalApi.AdminSetOfflinePlayerPoliticalStatus(playerUid, playerName, false, false))
                    return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-system-unavailable"));
                return TextCommandResult.Success(Lang.Get($"{LangPrefix}political-admin-offline-remove", playerName));

            default:
                return TextCommandResult.Error(Lang.Get($"{LangPrefix}political-admin-usage"));
        }
    }

    private void OnPlayerNowPlaying(IServerPlayer byPlayer)
    {
        if (_playerManager == null) return;

        // On each join, a player with either flag runs through EnsurePolitical so that both flags
        // are set again. Because permanent is false, a player holding only the participant flag
        // gets the political flag as non-permanent.
        if (_playerManager.GetPlayerPoliticalStatus(byPlayer.PlayerUID))
        {
            _playerManager.EnsurePolitical(byPlayer.PlayerUID, permanent: false);
        }
    }

    private void OnPlayerDisconnect(IServerPlayer byPlayer)
    {
    }
}
