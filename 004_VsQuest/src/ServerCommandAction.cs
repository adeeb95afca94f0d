using System;
using System.Linq;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Executes a server command as if typed into the server console, via
/// ICoreServerAPI.InjectConsole.
///
/// The player is therefore NOT the command sender. Placeholders {player} and {uid}
/// are substituted with the quest player's name and uid for per-target commands.
/// </summary>
public class ServerCommandAction : PlayerActionBase
{
    protected override int MinArgs => 1;
    protected override string ActionName => "servercommand";

    protected override void Execute(ICoreServerAPI sapi, IServerPlayer player, string[] args)
    {
        // All args are joined into the command.
        string command = string.Join(" ", args).Trim();
        if (string.IsNullOrWhiteSpace(command)) return;

        command = command
            .Replace("{player}", player.PlayerName)
            .Replace("{uid}", player.PlayerUID);

        // Failures are logged with the final command and not rethrown.
        try
        {
            sapi.InjectConsole(command);
        }
        catch (System.Exception ex)
        {
            QuestLog.Error("quests/quest-events",
                $"[vsquest] 'servercommand' failed for quest '{QuestId}' (cmd '{command}'): {ex}");
        }
    }
}
