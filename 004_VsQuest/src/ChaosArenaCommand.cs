/*
 * Registers the chaosarena chat command. With chat privilege, players can leave a match, read
 * their own stats and view the top-10 leaderboard. With controlserver, they can also change the
 * nearest arena's match mode or wipe the leaderboard. Every handler looks up ChaosArenaSystem when
 * it runs and returns an error result if it is missing, then hands the work to that system and
 * turns the result into chat text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public static class ChaosArenaCommand
    {
        public static void Register(ICoreServerAPI sapi)
        {
            // The base chat privilege applies to every subcommand unless one sets its own.
            sapi.ChatCommands.Create("chaosarena")
                .WithDescription("Chaos Arena commands")
                .RequiresPrivilege(Privilege.chat)
                .BeginSubCommand("leave")
                    .WithDescription("Leave the current Chaos Arena match")
                    .HandleWith((args) =>
                    {
                        // Callers without a player, such as the server console, get an error.
                        var player = args.Caller?.Player as IServerPlayer;
                        if (player == null)
                        {
                            return TextCommandResult.Error("Player not found.");
                        }

                        var system = sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
                        if (system == null)
                        {
                            return TextCommandResult.Error("System not available.");
                        }

                        // The result is success whenever LeaveArena returns without throwing.
                        system.LeaveArena(player.PlayerUID, "command");
                        return TextCommandResult.Success("Left the arena.");
                    })
                .EndSubCommand()
                .BeginSubCommand("stats")
                    .WithDescription("View your Chaos Arena stats")
                    .HandleWith((args) =>
                    {
                        var player = args.Caller?.Player as IServerPlayer;
                        if (player == null)
                        {
                            return TextCommandResult.Error("Player not found.");
                        }

                        var system = sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
                        if (system == null)
                        {
                            return TextCommandResult.Error("System not available.");
                        }

                        // A null result means the player has no leaderboard entry yet.
                        var stats = system.GetPlayerLeaderboard(player.PlayerUID);
                        if (stats == null)
                        {
                            return TextCommandResult.Success("No arena stats yet. Play a match!");
                        }

                        string msg = $"<font color=\"#FFD700\"><strong>— Your Arena Stats —</strong></font>\n" +
                                     $"  Matches: {stats.TotalMatchesPlayed} | Wins: {stats.TotalWins} | Losses: {stats.TotalLosses}\n" +
                                     $"  Win Rate: {stats.WinRate:P0} | Total Score: {stats.TotalScore}\n" +
                                     $"  Kills: {stats.TotalKills} | Deaths: {stats.TotalDeaths} | Best Streak: {stats.HighestKillStreak}";
                        return TextCommandResult.Success(msg);
                    })
                .EndSubCommand()
                .BeginSubCommand("leaderboard")
                    .WithDescription("View the Chaos Arena leaderboard")
                    .HandleWith((args) =>
                    {
                        // The leaderboard needs no calling player, so it also works from the
                        // console.
                        var system = sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
                        if (system == null)
                        {
                            return TextCommandResult.Error("System not available.");
                        }

                        // Ten entries are requested; ToList lets the loop count and index them.
                        var topPlayers = system.GetTopPlayers(10).ToList();
                        // An empty result gives a success message rather than an error.
                        if (topPlayers.Count == 0)
                        {
                            return TextCommandResult.Success("Leaderboard is empty.");
                        }

                        var lines = new List<string>();
                        lines.Add("<font color=\"#FFD700\"><strong>— Chaos Arena Leaderboard —</strong></font>");
                        for (int i = 0; i < topPlayers.Count; i++)
                        {
                            var entry = topPlayers[i];
                            // Indexes 0 to 2 get medal icons and later ones are numbered from 1,
                            // so index 3 prints #4.
                            string rank = i switch
                            {
                                0 => "🥇",
                                1 => "🥈",
                                2 => "🥉",
                                _ => $"#{i + 1}"
                            };
                            lines.Add($"  {rank} {entry.PlayerName} — Score: {entry.TotalScore} | W/L: {entry.TotalWins}/{entry.TotalLosses} | K/D: {entry.TotalKills}/{entry.TotalDeaths}");
                        }

                        return TextCommandResult.Success(string.Join("\n", lines));
                    })
                .EndSubCommand()
                .BeginSubCommand("setmode")
                    .WithDescription("Set arena match mode (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .WithArgs(sapi.ChatCommands.Parsers.Word("mode"))
                    .HandleWith((args) =>
                    {
                        var system = sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
                        if (system == null)
                        {
                            return TextCommandResult.Error("System not available.");
                        }

                        // Word reads a single token; the parse ignores case, and an unknown name
                        // returns the list of ChaosArenaMatchMode names.
                        string modeStr = (string)args.Parsers[0].GetValue();
                        if (!Enum.TryParse<ChaosArenaMatchMode>(modeStr, true, out var mode))
                        {
                            return TextCommandResult.Error($"Unknown mode. Available: {string.Join(", ", Enum.GetNames(typeof(ChaosArenaMatchMode)))}");
                        }

                        var player = args.Caller?.Player as IServerPlayer;
                        // The player is null when the console runs the command and is passed on as
                        // is; a null position means no arena was found.
                        var arenaPos = system.FindNearestArena(player);
                        if (arenaPos == null)
                        {
                            return TextCommandResult.Error("No arena found nearby.");
                        }

                        system.SetArenaMode(arenaPos, mode);
                        return TextCommandResult.Success($"Arena mode set to: {mode}");
                    })
                .EndSubCommand()
                .BeginSubCommand("resetleaderboard")
                    .WithDescription("Reset the leaderboard (admin)")
                    .RequiresPrivilege(Privilege.controlserver)
                    .HandleWith((args) =>
                    {
                        var system = sapi.ModLoader.GetModSystem<ChaosArenaSystem>();
                        if (system == null)
                        {
                            return TextCommandResult.Error("System not available.");
                        }

                        // Runs without any confirmation once the privilege check passes.
                        system.ResetLeaderboard();
                        return TextCommandResult.Success("Leaderboard reset.");
                    })
                .EndSubCommand();
        }
    }
}
