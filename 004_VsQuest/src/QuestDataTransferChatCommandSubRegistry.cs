/*
 * Registers an admin chat subcommand that moves one account's progress onto another account. The
 * handler resolves both players, requires an explicit "confirm" word, and runs the game-side
 * transfer synchronously through the player-transfer mod system. It then starts a background HTTP
 * post to the website database. The command's immediate reply carries the game-side report. The
 * database outcome arrives later as a separate chat message or log line, queued back onto the main
 * thread. A first argument of "status" lists pending transfers instead.
 */
using System;
using System.Threading.Tasks;
using ArcanumLib.PlayerTransfer;
using VsQuest.Systems.Database;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest
{
    /// <summary>
    /// Admin: /avq datatransfer &lt;from&gt; &lt;to&gt; confirm | status.
    ///
    /// The game-side transfer is done by ArcanumLib's player-transfer system.
    /// Afterwards the website database is asked to move the player's stats
    /// from the old uid to the new one as well.
    /// </summary>
    public class QuestDataTransferChatCommandSubRegistry : IChatCommandSubRegistry
    {
        /// <summary>
        /// Used only to fetch the website database client each time a transfer runs.
        /// </summary>
        private readonly QuestSystem questSystem;

        public QuestDataTransferChatCommandSubRegistry(QuestSystem questSystem)
        {
            this.questSystem = questSystem;
        }

        public void Register(IChatCommand avq, ICoreServerAPI sapi)
        {
            // Only "from" is required, so "/avq datatransfer status" parses with the other two
            // arguments left empty.
            avq.BeginSubCommand("datatransfer")
                .WithDescription("Moves all progress from one account to another (merged into the target). "
                                 + "Usage: /avq datatransfer <from> <to> confirm | status")
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(
                    sapi.ChatCommands.Parsers.Word("from"),
                    sapi.ChatCommands.Parsers.OptionalWord("to"),
                    sapi.ChatCommands.Parsers.OptionalWord("confirm"))
                .HandleWith(args => Handle(sapi, args))
                .EndSubCommand();
        }

        private TextCommandResult Handle(ICoreServerAPI sapi, TextCommandCallingArgs args)
        {
            // Looked up on every call; when the mod system is absent the command fails before
            // touching any argument.
            PlayerTransferModSystem transfer = sapi.ModLoader.GetModSystem<PlayerTransferModSystem>();
            if (transfer == null)
            {
                return TextCommandResult.Error("Player transfer system is not loaded (ArcanumLib).");
            }

            string fromArg = args[0] as string;
            string toArg = args[1] as string;
            string confirm = args[2] as string;

            // Checked before any validation, so a first argument equal to "status" in any letter
            // case is always read as the status query.
            if (string.Equals(fromArg, "status", StringComparison.OrdinalIgnoreCase))
            {
                var waiting = transfer.Pending;
                if (waiting.Count == 0) return TextCommandResult.Success("No transfers are waiting.");

                // Each line reads "From -> To: waiting for X to join", where X is the target when
                // Extracted is true and the source otherwise.
                return TextCommandResult.Success("Waiting:\n" + string.Join("\n",
                    System.Linq.Enumerable.Select(waiting, p => p.FromName + " -> " + p.ToName
                        + ": " + (p.Extracted ? "waiting for " + p.ToName + " to join" : "waiting for " + p.FromName + " to join"))));
            }

            // Missing "to" is the only case that reaches here with a non-empty "from", since
            // "from" is a required parser.
            if (string.IsNullOrWhiteSpace(fromArg) || string.IsNullOrWhiteSpace(toArg))
            {
                return TextCommandResult.Error("Usage: /avq datatransfer <from> <to> confirm");
            }

            if (!TryResolve(sapi, fromArg, out string fromUid, out string fromName))
            {
                return TextCommandResult.Error($"Player '{fromArg}' has never joined this server.");
            }
            if (!TryResolve(sapi, toArg, out string toUid, out string toName))
            {
                return TextCommandResult.Error($"Player '{toArg}' has never joined this server — log in once with the new account first.");
            }
            // Comparing uids rather than input text also rejects the same account given once by
            // name and once by uid.
            if (string.Equals(fromUid, toUid, StringComparison.OrdinalIgnoreCase))
            {
                return TextCommandResult.Error("Source and target are the same account.");
            }

            // Without the exact word, nothing is changed and a preview is returned as Success. For
            // example, "/avq datatransfer Old New" prints the warning followed by "Run: /avq
            // datatransfer Old New confirm", built from the resolved names.
            if (!string.Equals(confirm, "confirm", StringComparison.OrdinalIgnoreCase))
            {
                return TextCommandResult.Success(
                    $"This moves ALL progress of {fromName} onto {toName} and leaves {fromName} with none: "
                    + "quests, achievements, titles, reputation, runes, playtime, records, pity, pets, karma and the website stats. "
                    + $"Numbers add up with what {toName} already has. It cannot be undone.\n"
                    + $"Run: /avq datatransfer {fromName} {toName} confirm");
            }

            PlayerTransferContext result;
            try
            {
                // If Execute throws, the full exception is logged, only its message is returned,
                // and the database step is never started.
                result = transfer.Execute(fromUid, toUid, fromName, toName);
            }
            catch (Exception e)
            {
                QuestLog.Error("system/errors", "[datatransfer] {0} -> {1} failed: {2}", fromName, toName, e);
                return TextCommandResult.Error($"Transfer failed: {e.Message}");
            }

            // The database part runs in the background; its outcome is reported
            // to the caller separately once the HTTP reply arrives.
            IServerPlayer caller = args.Caller.Player as IServerPlayer;
            // Caller is null when the command comes from the console, and Reply then writes to the
            // server log.
            TransferDatabase(sapi, caller, fromUid, toUid, fromName, toName);

            string report = string.Join("\n", result.Report);
            // Failures do not turn the result into an error; they are appended to an otherwise
            // successful reply.
            string failures = result.Failures.Count > 0
                ? "\nFAILED (see server log): " + string.Join(", ", result.Failures)
                : "";
            return TextCommandResult.Success(
                $"Transferred {fromName} -> {toName}:\n{report}{failures}\nWebsite DB: in progress…");
        }

        /// <summary>
        /// Asks the website database to move the player's stats to the new uid.
        /// Best effort and asynchronous; the outcome is sent to the caller in chat
        /// (or to the server log when run from the console).
        /// </summary>
        private void TransferDatabase(ICoreServerAPI sapi, IServerPlayer caller, string fromUid, string toUid, string fromName, string toName)
        {
            // When sync is disabled, Reply runs immediately inside the handler, so this notice
            // arrives before the command's own result.
            VsQuestDbClient db = questSystem.GetDbClient();
            if (db == null)
            {
                Reply(sapi, caller, "Website DB: sync is disabled, nothing sent.");
                return;
            }

            // fire-and-forget: report back through the main thread
            System.Threading.Tasks.Task.Run(async () =>
            {
                string message;
                try
                {
                    // The anonymous object's property names come from the captured variables:
                    // fromUid, toUid, fromName and toName.
                    VsQuestApiResponse response = await db.PostAsync("/players/transfer",
                        new { fromUid, toUid, fromName, toName });

                    // On a failed response, ErrorMessage is shown when present, with the response
                    // content as fallback.
                    message = response.IsSuccess
                        ? "Website DB: transferred. " + response.Content
                        : $"Website DB: FAILED ({response.StatusCode}) {response.ErrorMessage ?? response.Content}";
                }
                catch (Exception e)
                {
                    message = "Website DB: FAILED " + e.Message;
                }

                // Every outcome, success or failure, is logged here on the background thread
                // before the chat reply is queued.
                QuestLog.Important("system/errors", "[datatransfer] {0} -> {1}: {2}", fromName, toName, message);
                // Chat sending is deferred to the main thread through the event queue rather than
                // called from the worker task.
                sapi.Event.EnqueueMainThreadTask(() => Reply(sapi, caller, message), "avq-datatransfer");
            });
        }

        /// <summary>
        /// Player messages always use CommandSuccess, even for failure text.
        /// </summary>
        private static void Reply(ICoreServerAPI sapi, IServerPlayer caller, string message)
        {
            if (caller != null)
            {
                caller.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.CommandSuccess, null);
            }
            else
            {
                sapi.Logger.Notification("[datatransfer] " + message);
            }
        }

        /// <summary>
        /// Online players first, then the stored player data (by last known
        /// name, then by uid) for accounts that are offline.
        /// </summary>
        private static bool TryResolve(ICoreServerAPI sapi, string nameOrUid, out string uid, out string name)
        {
            // An online match wins, taking the player's current uid and name.
            IServerPlayer online = QuestChatCommandRegistry.ResolvePlayerByName(sapi, nameOrUid);
            if (online != null)
            {
                uid = online.PlayerUID;
                name = online.PlayerName;
                return true;
            }

            // Last-known-name lookup is tried first; the same string is then tried as a uid.
            IServerPlayerData data = sapi.PlayerData.GetPlayerDataByLastKnownName(nameOrUid)
                                     ?? sapi.PlayerData.GetPlayerDataByUid(nameOrUid);

            uid = data?.PlayerUID;
            // When no stored data is found, uid is null and name falls back to the raw input, so
            // the method returns false.
            name = data?.LastKnownPlayername ?? nameOrUid;
            return !string.IsNullOrWhiteSpace(uid);
        }
    }
}
