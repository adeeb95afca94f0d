using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Shared helpers for AConfig slash subcommands.
    /// </summary>
    public static class CommandUtils
    {
        /// <summary>
        /// Resolves a target player by optional name from command args, or the calling player.
        /// </summary>
        public static IServerPlayer ResolvePlayer(ICoreServerAPI sapi, string playerName, IPlayer caller)
        {
            // A non-blank name always takes priority over the caller; a whitespace-only name
            // counts as no name.
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                // Matching ignores case and takes the first online player found, or null when none
                // matches.
                return sapi.Server.Players.FirstOrDefault(p =>
                    p != null && p.PlayerName != null && p.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
            }

            // Null when the caller is null or not a server player.
            return caller as IServerPlayer;
        }

        /// <summary>
        /// Like ResolvePlayer, but returns false when the target cannot be found.
        /// </summary>
        public static bool TryResolvePlayer(ICoreServerAPI sapi, string playerName, IPlayer caller, out IServerPlayer player, out TextCommandResult error)
        {
            player = ResolvePlayer(sapi, playerName, caller);
            if (player == null)
            {
                // The wording depends on whether a name was given, so the user sees which lookup
                // failed.
                error = TextCommandResult.Error(
                    string.IsNullOrWhiteSpace(playerName)
                        ? "No calling player found."
                        : $"Player '{playerName}' not found online.");
                return false;
            }

            // error is null exactly when true is returned.
            error = null;
            return true;
        }
    }
}
