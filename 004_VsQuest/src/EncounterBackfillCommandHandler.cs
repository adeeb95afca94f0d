/*
 * Runs an admin command that grants an encounter's backfill through
 * EncounterBackfillService.TryGrant, either to one named player or to every player in the server's
 * player list. The batch path counts grants and failures, writes per-player failure reasons to the
 * quest log and always returns success with the counts. The single path turns a failed grant into
 * a command error.
 */
using System.Collections.Generic;
using VsQuest.Systems.EncounterEngine;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EncounterBackfillCommandHandler
    {
        private readonly ICoreServerAPI sapi;

        public EncounterBackfillCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public TextCommandResult Handle(TextCommandCallingArgs args)
        {
            // Both arguments are cast straight to string, so a missing or blank player name takes
            // the batch branch below.
            string encounterId = (string)args[0];
            string playerName = (string)args[1];

            if (string.IsNullOrWhiteSpace(encounterId))
            {
                return TextCommandResult.Error("Usage: /avq encounter backfill <encounterId> [playerName|all]");
            }

            // No player name or "all" → backfill every online player in one batch.
            if (string.IsNullOrWhiteSpace(playerName) || playerName.Equals("all", System.StringComparison.OrdinalIgnoreCase))
            {
                int granted = 0;
                int skipped = 0;
                var errors = new List<string>();
                foreach (var online in sapi.Server.Players)
                {
                    // Null entries are skipped without being counted as granted or skipped.
                    if (online == null) continue;
                    var r = EncounterBackfillService.TryGrant(sapi, online, encounterId);
                    if (r.Success) granted++;
                    else
                    {
                        skipped++;
                        errors.Add($"- {online.PlayerName}: {r.Error}");
                    }
                }

                // With three players where two grants succeed, this reads "granted for 2" and then
                // appends "1 skipped/failed".
                string summary = $"Backfill granted for {granted} online player(s) for '{encounterId}'.";
                if (skipped > 0) summary += $" {skipped} skipped/failed; see server log for details.";
                if (errors.Count > 0)
                {
                    // Log the per-player details rather than dumping them into chat. Chat shows the count.
                    QuestLog.Info("quests/quest-events", "[EncounterBackfillCommand] Batch backfill for '{0}' skipped: {1}", encounterId, string.Join("; ", errors));
                }

                return TextCommandResult.Success(summary);
            }

            // A named player must resolve here before any grant is attempted; an unresolved name
            // returns an error and grants nothing.
            IServerPlayer player = QuestChatCommandRegistry.ResolvePlayerByName(sapi, playerName);
            if (player == null)
            {
                return TextCommandResult.Error($"Player '{playerName}' not found online.");
            }

            var single = EncounterBackfillService.TryGrant(sapi, player, encounterId);
            if (!single.Success)
            {
                return TextCommandResult.Error(single.Error);
            }

            // TotalRune and TotalBones are reported only on this single-player path, never in the
            // batch summary.
            return TextCommandResult.Success(
                $"Granted backfill to '{player.PlayerName}' for '{encounterId}': {single.TotalRune} runes, {single.TotalBones} bones.");
        }
    }
}
