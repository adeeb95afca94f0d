/*
 * Two read-only chat commands over the playtime kept by QuestSystem. Handle picks a single player
 * and reports that player's total hours. HandleWeek works out a UTC start time, either N days back
 * or Monday 00:00 of the current week, asks QuestSystem for per-player hours since then, and lists
 * the players from most to fewest hours. Both handlers catch any exception, log it under
 * "system/errors" and return it as an error result instead of throwing to the command system.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class QuestPlaytimeCommandHandler
    {
        private readonly ICoreServerAPI sapi;
        private readonly QuestSystem questSystem;

        public QuestPlaytimeCommandHandler(ICoreServerAPI sapi, QuestSystem questSystem)
        {
            this.sapi = sapi;
            this.questSystem = questSystem;
        }

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            string playerName = null;
            // The first argument is read as text, and a non-string value becomes null, which falls
            // through to the caller branch.
            if (args.ArgCount > 0)
            {
                playerName = args[0] as string;
            }

            IServerPlayer targetPlayer = null;

            if (!string.IsNullOrWhiteSpace(playerName))
            {
                // The argument is tried first as a UID of an online player and then as a player
                // name.
                targetPlayer = Services.QuestOnlinePlayers.GetByUid(playerName);
                if (targetPlayer == null)
                {
                    targetPlayer = QuestChatCommandRegistry.ResolvePlayerByName(sapi, playerName);
                }
            }
            else
            {
                // With no argument the caller is the target. A caller without a player object
                // leaves targetPlayer null and gets "Player not found."
                targetPlayer = args.Caller?.Player as IServerPlayer;
            }

            if (targetPlayer == null)
            {
                return TextCommandResult.Error("Player not found.");
            }

            try
            {
                float hours = questSystem.GetPlaytimeHours(targetPlayer.PlayerUID);
                // F2 rounds to two decimals, so 12.3456 hours prints as "12.35 hours".
                string msg = $"Playtime for {targetPlayer.PlayerName}: {hours:F2} hours.";
                return TextCommandResult.Success(msg);
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("system/errors", "[brinevan] /avq playtime failed: {0}", ex);
                return TextCommandResult.Error($"Failed to get playtime: {ex}");
            }
        }

        /// <summary>Playtime accrued during a window: this week (Mon–today) or optional last N days.</summary>
        public TextCommandResult HandleWeek(TextCommandCallingArgs args)
        {
            try
            {
                // The day count is accepted only if the argument arrives as a boxed int. A
                // missing, zero or negative value selects the current-week window instead.
                int? maybeDays = args.ArgCount > 0 ? args[0] as int? : null;
                long sinceMs;
                string label;
                if (maybeDays.HasValue && maybeDays.Value > 0)
                {
                    // The L suffix keeps the product in long arithmetic. For example, 7 days
                    // subtracts 604,800,000 ms from the current UTC time.
                    sinceMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - maybeDays.Value * 86400000L;
                    label = $"last {maybeDays.Value} days";
                }
                else
                {
                    var now = System.DateTimeOffset.UtcNow;
                    // Monday-based week: days since Monday.
                    int daysSinceMonday = ((int)now.DayOfWeek + 6) % 7;
                    // Starts from today's date at 00:00 UTC and steps back to that week's Monday,
                    // so the window always begins at a UTC midnight.
                    var monday = new System.DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, System.TimeSpan.Zero)
                        .AddDays(-daysSinceMonday);
                    sinceMs = monday.ToUnixTimeMilliseconds();
                    label = $"this week (since {monday:dd.MM} UTC)";
                }

                System.Collections.Generic.Dictionary<string, float> hours = questSystem.GetPlaytimeHoursSince(sinceMs);
                if (hours.Count == 0)
                    return TextCommandResult.Success($"No recorded playtime for {label}.");

                var sb = new System.Text.StringBuilder();
                sb.Append($"Playtime for {label}:");
                int shown = 0;
                // Entries are sorted by hours, highest first, so any cut-off below drops the
                // players with the least time.
                foreach (var kv in System.Linq.Enumerable.OrderByDescending(hours, kv => kv.Value))
                {
                    // Shows the last name stored in server player data, falling back to the raw
                    // UID when there is none.
                    string name = sapi.PlayerData.GetPlayerDataByUid(kv.Key)?.LastKnownPlayername ?? kv.Key;
                    sb.Append($"\n  {name}: {kv.Value:F1} h");
                    // The list stops after 30 players and appends how many were left out. With 45
                    // entries, the text ends with "… and 15 more".
                    if (++shown >= 30) { sb.Append($"\n  … and {hours.Count - shown} more"); break; }
                }
                return TextCommandResult.Success(sb.ToString());
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("system/errors", "[brinevan] /avq playtimeweek failed: {0}", ex);
                return TextCommandResult.Error($"Failed to get weekly playtime: {ex}");
            }
        }
    }
}
