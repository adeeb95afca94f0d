/*
 * Implements the server-side handlers behind the achievement, seal, backfill and recalc chat
 * subcommands. Each handler takes parsed command arguments and returns a text result. Most
 * handlers look up AchievementSystem through the mod loader on every call and return an error if
 * it is absent. They then resolve a target player from the server's player list through
 * QuestChatCommandRegistry.ResolvePlayerByName, passing the caller as a fallback. Backfill and
 * recalc treat an empty name or "all" as a request to loop over every player instead of one
 * target.
 */
using System;
using System.Linq;
using VsQuest;
using VsQuest.Achievements;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Gui.PlayerProfile;

namespace VsQuest
{
    /// <summary>
    /// Handlers for /avq ach and /avq seal subcommands.
    /// </summary>
    public class AchievementCommandHandler
    {
        /// <summary>
        /// Server API kept for the life of the handler; every method reaches the mod systems,
        /// network channels and player list through it.
        /// </summary>
        private readonly ICoreServerAPI sapi;

        public AchievementCommandHandler(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        // ── /avq ach ──────────────────────────────────────────────────

        public TextCommandResult HandleList(TextCommandCallingArgs args)
        {
            // The system is fetched on each call rather than cached; a null result means the mod
            // system is not registered.
            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            // Materialised once so the header count and the loop below use the same snapshot of
            // ids.
            var ids = ach.GetAllIds().ToList();
            if (ids.Count == 0) return TextCommandResult.Success("No achievements registered.");

            var sb = new System.Text.StringBuilder();
            int total = ids.Count;
            sb.AppendLine($"Achievements ({total}):");
            // Sorted by id so the listing is stable between calls, e.g. ids "b" and "a" print as
            // a, then b.
            foreach (var id in ids.OrderBy(x => x))
            {
                var def = ach.GetDef(id);
                // An id with no definition still gets a line, with "?" as its title, instead of
                // being skipped.
                string title = def != null ? Lang.Get(def.title) : "?";
                string suffix = def?.secret == true ? " [secret]" : "";
                sb.AppendLine($"  {id} — {title}{suffix}");
            }
            // TrimEnd drops the newline that the last AppendLine leaves behind.
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        public TextCommandResult HandleUnlock(TextCommandCallingArgs args)
        {
            // Parser 0 is the achievement id and parser 1 the optional player name, which arrives
            // as null when omitted.
            string achId = args.Parsers[0].GetValue() as string;
            string playerName = args.Parsers[1].GetValue() as string;
            if (string.IsNullOrWhiteSpace(achId))
                return TextCommandResult.Error("Usage: /avq ach unlock <id> [playerName]");

            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            // When no name was given, the error text names the caller instead of printing an empty
            // string.
            if (player == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // Checked before AdminUnlock, so an achievement the player already has returns success
            // without calling AdminUnlock again.
            if (ach.IsUnlocked(player, achId))
                return TextCommandResult.Success($"Achievement '{achId}' is already unlocked for {player.PlayerName}.");

            // A false return from AdminUnlock is reported as an unknown id.
            if (!ach.AdminUnlock(player, achId, false))
                return TextCommandResult.Error($"Achievement '{achId}' not found. Use /avq ach list to see available IDs.");

            return TextCommandResult.Success($"Achievement '{achId}' unlocked for {player.PlayerName}.");
        }

        public TextCommandResult HandleReset(TextCommandCallingArgs args)
        {
            string achId = args.Parsers[0].GetValue() as string;
            string playerName = args.Parsers[1].GetValue() as string;
            if (string.IsNullOrWhiteSpace(achId))
                return TextCommandResult.Error("Usage: /avq ach reset <id> [playerName]");

            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            if (player == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // Any id that IsUnlocked reports as false, whether it exists or not, ends here with a
            // success message, and AdminReset is never called.
            if (!ach.IsUnlocked(player, achId))
                return TextCommandResult.Success($"Achievement '{achId}' is already not unlocked for {player.PlayerName}.");

            ach.AdminReset(player, achId);
            return TextCommandResult.Success($"Achievement '{achId}' reset for {player.PlayerName}.");
        }

        public TextCommandResult HandleOpen(TextCommandCallingArgs args)
        {
            // The optional player name is the only argument here, at parser 0.
            string playerName = args.Parsers[0].GetValue() as string;
            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            if (player == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // Open the PlayerProfile Achievements tab for the target player
            var channel = sapi.Network.GetChannel("brinevan:playerprofile");
            if (channel == null) return TextCommandResult.Error("Profile network channel not available.");

            var packet = new OpenProfileGuiPacket { TabIndex = 4 };

            // The packet goes only to the resolved player, so targeting someone else opens the
            // view on that player's client, not the caller's.
            channel.SendPacket(packet, player);
            return TextCommandResult.Success($"Opened achievements view for {player.PlayerName}.");
        }

        // ── /avq seal ─────────────────────────────────────────────────

        public TextCommandResult HandleSealList(TextCommandCallingArgs args)
        {
            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            // Seals are the server collections whose isSeal flag is set, ordered by id for a
            // stable listing.
            var seals = ach.ServerCollections.Values
                .Where(c => c.isSeal)
                .OrderBy(c => c.id)
                .ToList();

            if (seals.Count == 0) return TextCommandResult.Success("No seal collections registered.");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Seals ({seals.Count}):");
            foreach (var s in seals)
            {
                string title = Lang.Get(s.title);
                // The reward suffix is added only when titleReward has visible text; otherwise the
                // line ends after the achievement count.
                string reward = !string.IsNullOrWhiteSpace(s.titleReward) ? $" → {s.titleReward}" : "";
                sb.AppendLine($"  {s.id} — {title} ({s.achievements.Count} ach){reward}");
            }
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        public TextCommandResult HandleSealComplete(TextCommandCallingArgs args)
        {
            string sealId = args.Parsers[0].GetValue() as string;
            string playerName = args.Parsers[1].GetValue() as string;
            if (string.IsNullOrWhiteSpace(sealId))
                return TextCommandResult.Error("Usage: /avq seal complete <sealId> [playerName]");

            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            if (player == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // Unlike unlock, no already-completed check is made here; a false return from
            // AdminCompleteSeal is reported as an unknown seal id.
            if (!ach.AdminCompleteSeal(player, sealId))
                return TextCommandResult.Error($"Seal '{sealId}' not found. Use /avq seal list to see available IDs.");

            return TextCommandResult.Success($"Seal '{sealId}' completed for {player.PlayerName}.");
        }

        public TextCommandResult HandleSealCompleteAll(TextCommandCallingArgs args)
        {
            string playerName = args.Parsers[0].GetValue() as string;
            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            if (player == null) return TextCommandResult.Error($"Player '{playerName ?? "(caller)"}' not found.");

            // A false return still produces a success result, only with a message saying nothing
            // was found.
            if (!ach.AdminCompleteAllSeals(player))
                return TextCommandResult.Success("No seal collections found to complete.");

            return TextCommandResult.Success($"All seals completed for {player.PlayerName}.");
        }

        // ── /avq backfill ──────────────────────────────────────────────

        public TextCommandResult HandleBackfill(TextCommandCallingArgs args)
        {
            // Parser 0 is the only argument: a player name, or empty or "all" for everyone.
            string playerName = args.Parsers[0].GetValue() as string;

            // Empty / "all" → run for every online player
            if (string.IsNullOrWhiteSpace(playerName) || playerName.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Because "all" is matched case-insensitively above, a player named any casing of
                // "all" cannot be targeted on their own. Both service counts go into the message
                // unchanged.
                int dbCount = Systems.Database.ProfileBackfillService.ImportForAllOnline(sapi);
                int achCount = Achievements.AchievementBackfillService.RunForAllOnline(sapi);
                return TextCommandResult.Success(
                    $"Profile data imported for {dbCount} players. Backfill completed for {achCount} online players.");
            }

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            // playerName is known to be non-empty here, so the message uses it directly without a
            // caller fallback.
            if (player == null) return TextCommandResult.Error($"Player '{playerName}' not found.");

            // The database import runs before the achievement backfill, in the same order as the
            // all-players branch.
            var dbResult = Systems.Database.ProfileBackfillService.ImportFromDatabase(player, sapi);
            var result = Achievements.AchievementBackfillService.Run(player, sapi);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Backfill for {player.PlayerName}:");
            sb.AppendLine($"  DB import: {dbResult.BossKillsImported} boss kills, " +
                          $"{dbResult.QuestsImported} quests, " +
                          $"{dbResult.ReputationsImported} reputations");
            sb.AppendLine($"  Unlocked: {result.Unlocked.Count}");
            // Unlocked ids are listed only when there are any; tiered-up achievements are reported
            // as a count only.
            if (result.Unlocked.Count > 0)
                sb.AppendLine("    " + string.Join(", ", result.Unlocked));
            sb.AppendLine($"  Tiered up: {result.TieredUp.Count}");
            // Progressed holds (id, value) pairs for achievements still below their threshold; the
            // whole section is omitted when it is empty.
            if (result.Progressed.Count > 0)
            {
                sb.AppendLine("  In-progress (not yet at threshold):");
                foreach (var (achId, value) in result.Progressed)
                    sb.AppendLine($"    {achId}: {value}");
            }
            return TextCommandResult.Success(sb.ToString().TrimEnd());
        }

        // ── /avq recalc ───────────────────────────────────────────────────

        public TextCommandResult HandleRecalc(TextCommandCallingArgs args)
        {
            string playerName = args.Parsers[0].GetValue() as string;
            var ach = sapi.ModLoader.GetModSystem<AchievementSystem>();
            if (ach == null) return TextCommandResult.Error("AchievementSystem not loaded.");

            // Empty / "all" → recalc every online player
            if (string.IsNullOrWhiteSpace(playerName) || playerName.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                int count = 0;
                // Each player is recalculated and then sent a full sync so their client receives
                // the new total; count ends equal to the number of players iterated.
                foreach (var p in sapi.Server.Players)
                {
                    ach.RecalculatePoints(p);
                    ach.SendFullSync(p);
                    count++;
                }
                return TextCommandResult.Success(
                    $"Recalculated achievement points for {count} online players. Offline players are recalculated automatically on next login.");
            }

            var player = QuestChatCommandRegistry.ResolvePlayerByName(
                sapi.Server.Players, playerName, args.Caller.Player);
            if (player == null) return TextCommandResult.Error($"Player '{playerName}' not found.");

            // Read before RecalculatePoints so the message can show before and after values, e.g.
            // "points 40 -> 55".
            int oldPoints = ach.GetPoints(player);
            int newPoints = ach.RecalculatePoints(player);
            // Synced after recalculation so the client receives the updated total rather than the
            // old one.
            ach.SendFullSync(player);
            return TextCommandResult.Success($"{player.PlayerName}: points {oldPoints} -> {newPoints}.");
        }
    }
}
