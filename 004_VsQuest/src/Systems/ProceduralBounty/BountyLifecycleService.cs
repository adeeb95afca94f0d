/*
 * Runs the server-side lifecycle of bounty contracts: it loads, migrates and saves one board
 * state, and handles posting, accepting, turning in, collecting, abandoning, cancelling and
 * expiring contracts. A contract moves through plain string states. Server contracts go open →
 * claimed → completed and are removed at once, while player contracts stop at "fulfilled" until a
 * parcel or escrow is collected. Server rewards come through the fund service and player rewards
 * through the escrow service, and the quest bridge keeps a runtime quest for each claimed
 * contract. Load must run before anything else because the state is null until then, and almost
 * every change raises BoardChanged.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using VsQuest.Systems.Reputation;
using VsQuest.Services;
using ArcanumLib.Inventory;


namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Coordinates the board state with the generator, fund, escrow, validator and quest bridge
    /// services. The action methods return null on success, or otherwise a localization key that
    /// explains why the request was refused.
    /// </summary>
    public class BountyLifecycleService
    {
        private readonly ICoreServerAPI sapi;
        private readonly BountyConfig config;
        private readonly BountyGeneratorService generator;
        private readonly BountyFundService fund;
        private readonly BountyEscrowService escrow;
        private readonly BountyQuestBridge bridge;
        private readonly BountyPostValidator postValidator;
        /// <summary>
        /// This generator is used only for the random roll of a player task's deadline in
        /// RollPlayerTaskExpireDays.
        /// </summary>
        private readonly System.Random rng = new System.Random();

        /// <summary>Contract ids currently being completed via the bridge (TurnIn/force-kill).
        /// CompleteContract owns payout and only moves the contract out of "claimed" AFTER
        /// bridge.TurnIn returns. If the bridge finishes the runtime quest synchronously, the
        /// quest-completed event fires INSIDE TurnIn — at that point the contract is still
        /// "claimed" and OnRuntimeQuestCompleted would pay a second time before the caller's
        /// own FinalizeCompletion. This guard defers payout to the caller in that synchronous
        /// window.</summary>
        private readonly System.Collections.Generic.HashSet<string> _contractCompletionInFlight
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The state stays null until Load runs. Some members guard against that, but CancelPost,
        /// FindPvPContracts and the limit counting read state.Contracts directly, so they need Load
        /// to have run first.
        /// </summary>
        private BountyBoardState state;
        /// <summary>
        /// Adds up the dt values passed to OnTick. It resets to zero whenever it reaches 30, and
        /// any overshoot beyond 30 is discarded.
        /// </summary>
        private float expirySweepAccum;

        /// <summary>
        /// Returns the live state object itself, so callers that change it should follow up with
        /// NotifyChanged.
        /// </summary>
        public BountyBoardState State => state;

        // Event for sync/cache invalidation
        public event System.Action BoardChanged;

        /// <summary>
        /// Lets outside code raise BoardChanged after it has edited State directly.
        /// </summary>
        public void NotifyChanged()
        {
            BoardChanged?.Invoke();
        }

        /// <summary>
        /// Only stores its dependencies and loads no state, so Load must be called before any other
        /// member is used.
        /// </summary>
        public BountyLifecycleService(ICoreServerAPI sapi, BountyConfig config, BountyGeneratorService generator,
            BountyFundService fund, BountyEscrowService escrow, BountyQuestBridge bridge, BountyPostValidator postValidator)
        {
            this.sapi = sapi;
            this.config = config;
            this.generator = generator;
            this.fund = fund;
            this.escrow = escrow;
            this.bridge = bridge;
            this.postValidator = postValidator;
        }

        public void Load()
        {
            try
            {
                // Save writes under this same key. If nothing has been saved yet, GetData yields
                // null and the board starts empty.
                state = sapi.WorldManager.SaveGame.GetData<BountyBoardState>("brinevan:bounty:global") ?? new BountyBoardState();
            }
            catch (System.Exception ex)
            {
                // After a failed read the board starts empty, and the next Save overwrites the
                // stored data with that empty board.
                QuestLog.Warning("system/errors", "[BountyLifecycleService] Failed to load persisted board state ({0}); starting fresh. Exception: {1}",
                    ex.GetType().Name, ex.Message);
                state = new BountyBoardState();
            }
            // Each migration step raises Version after it runs. A board saved at version 1
            // therefore passes through every step below in a single Load.
            if (state.Version < 2)
            {
                foreach (var c in state.Contracts)
                {
                    if (!string.Equals(c.Source, "server", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(c.Kind, "break_block", System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Rewrites server break_block ice contracts as gather_item wildcards. For
                    // example, "game:ice" or "game:ice-anything" becomes "game:ice*", and a target
                    // starting with "game:glacierice" becomes "game:ice-glacier*".
                    if (string.Equals(c.TargetCode, "game:ice", System.StringComparison.OrdinalIgnoreCase)
                        || (c.TargetCode?.StartsWith("game:ice-", System.StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        c.Kind = "gather_item";
                        c.TargetCode = "game:ice*";
                    }
                    else if (c.TargetCode?.StartsWith("game:glacierice", System.StringComparison.OrdinalIgnoreCase) ?? false)
                    {
                        c.Kind = "gather_item";
                        c.TargetCode = "game:ice-glacier*";
                    }
                }
                // Drops every server contract that is not claimed, converted ones included, and
                // releases the fund's hold on each. Claimed contracts are kept so that players
                // mid-task keep their work.
                var stale = state.Contracts
                    .Where(c => string.Equals(c.Source, "server", System.StringComparison.OrdinalIgnoreCase)
                        && c.State != "claimed").ToList();
                foreach (var c in stale)
                {
                    fund.Release(state, c.Id);
                    state.Contracts.Remove(c);
                }
                // The recorded rotation days are cleared along with the dropped contracts. The
                // null-conditional call skips this when the dictionary is missing.
                state.LastRotationTotalDays?.Clear();
                state.Version = 2;
                if (stale.Count > 0)
                    QuestLog.Important("quests/quest-events", "[Bounty] Migrated board state: cleared {0} stale open server contract(s).", stale.Count);
            }
            // Versions 3, 4 and 5 each clear and re-resolve TargetName for every contract that is
            // not complete_encounter. The logged count is the total number of contracts, including
            // the ones skipped.
            if (state.Version < 3)
            {
                foreach (var c in state.Contracts)
                {
                    if (c.Kind == "complete_encounter") continue;
                    c.TargetName = null;
                    generator.ResolveTargetName(c);
                }
                state.Version = 3;
                QuestLog.Important("quests/quest-events", "[Bounty] Migrated board state: re-resolved {0} contract target name(s).", state.Contracts.Count);
            }
            if (state.Version < 4)
            {
                foreach (var c in state.Contracts)
                {
                    if (c.Kind == "complete_encounter") continue;
                    c.TargetName = null;
                    generator.ResolveTargetName(c);
                }
                state.Version = 4;
                QuestLog.Important("quests/quest-events", "[Bounty] Migrated board state: re-localized {0} contract target name(s).", state.Contracts.Count);
            }
            if (state.Version < 5)
            {
                foreach (var c in state.Contracts)
                {
                    if (c.Kind == "complete_encounter") continue;
                    c.TargetName = null;
                    generator.ResolveTargetName(c);
                }
                state.Version = 5;
                QuestLog.Important("quests/quest-events", "[Bounty] Migrated board state: cleared {0} pre-resolved target name(s).", state.Contracts.Count);
            }
            // Older saves may lack this dictionary, so it is created with case-insensitive
            // player-id keys.
            state.PlayerShopRestockDays ??= new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase);
            // A contract already being worked on: put its runtime quest back in the book.
            foreach (var c in state.Contracts)
                if (c.State == "claimed") bridge.EnsureRuntimeQuest(c);
            // Rotation runs after the claimed contracts get their quests back, and deduplication
            // runs after rotation so newly generated contracts are compared too.
            generator.Rotate(state);
            DeduplicateActiveContracts();
        }

        /// <summary>
        /// Does nothing before Load has run. Otherwise it stores the whole board under the same key
        /// that Load reads.
        /// </summary>
        public void Save()
        {
            if (state == null) return;
            sapi.WorldManager.SaveGame.StoreData("brinevan:bounty:global", state);
        }

        /// <summary>Re-registers the runtime quests of all claimed contracts, so an existing
        /// claim keeps its quest.</summary>
        public void ReRegisterRuntimeQuests()
        {
            // Does nothing before Load has run. It repeats the re-registration step that Load
            // performs for claimed contracts.
            if (state?.Contracts == null) return;
            foreach (var c in state.Contracts)
                if (c.State == "claimed") bridge.EnsureRuntimeQuest(c);
        }

        /// <summary>
        /// Keeps the oldest open server contract for each demand signature and removes the newer
        /// ones. For example, if two open contracts both ask for gather_item of game:ice* at the
        /// same difficulty and season, the one with the later CreatedTotalDays is dropped. Player
        /// contracts and claimed contracts are never touched.
        /// </summary>
        private void DeduplicateActiveContracts()
        {
            if (state?.Contracts == null || state.Contracts.Count < 2) return;
            
            var openServerContracts = state.Contracts
                .Where(c => string.Equals(c.Source, "server", System.StringComparison.OrdinalIgnoreCase) && c.State == "open")
                .OrderBy(c => c.CreatedTotalDays)
                .ToList();
            
            // The comparison ignores case, so signatures that differ only in letter case count as
            // the same demand.
            var signatures = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var toRemove = new List<BountyContract>();
            
            foreach (var contract in openServerContracts)
            {
                string signature = GetContractSignature(contract);
                if (signatures.Contains(signature))
                {
                    // Duplicate found, mark for removal
                    // Don't release/refund if it's already claimed
                    if (contract.State != "claimed")
                        toRemove.Add(contract);
                }
                else
                {
                    signatures.Add(signature);
                }
            }
            
            // Releases the fund's hold on each duplicate before removing it from the board, the
            // same pairing that Load and SweepExpiry use.
            foreach (var contract in toRemove)
            {
                fund.Release(state, contract.Id);
                state.Contracts.Remove(contract);
            }
            
            if (toRemove.Count > 0)
            {
                QuestLog.Info("important", "[Bounty] Removed {0} duplicate server contract(s).", toRemove.Count);
                BoardChanged?.Invoke();
            }
        }

        /// <summary>
        /// Leaves out author, demand and rewards, so two contracts that differ only in Demand still
        /// count as duplicates. Null fields interpolate as empty text.
        /// </summary>
        private static string GetContractSignature(BountyContract c)
        {
            // Signature based on what the contract demands, not who authored it
            return $"{c.Kind}|{c.TargetCode}|{c.TargetTag}|{c.TargetDifficulty}|{c.SeasonTag}";
        }

        /// <summary>
        /// Once the accumulated dt reaches 30, it runs rotation, deduplication and the expiry sweep
        /// in that order, and then waits for the next 30.
        /// </summary>
        public void OnTick(float dt)
        {
            if (state == null) return;
            expirySweepAccum += dt;
            if (expirySweepAccum < 30f) return;
            expirySweepAccum = 0f;
            generator.Rotate(state);
            DeduplicateActiveContracts();
            SweepExpiry();
        }

        /// <summary>
        /// Checks the post fields first, then the escrow inventory, then the deposit. Any exception
        /// is logged and reported as the generic failure key, and nothing is added to the board
        /// unless every step before the Add has succeeded.
        /// </summary>
        public string PostContract(IServerPlayer player, string kind, string targetCode, int demand,
            string title, string description, IInventory escrowInv, double expireDays = 0)
        {
            try
            {
                var denyKey = postValidator.Validate(state, player, kind, targetCode, demand, title, description);
                if (denyKey != null) return denyKey;
                var escrowKey = postValidator.ValidateEscrow(escrowInv);
                if (escrowKey != null) return escrowKey;
                // "N" formatting gives a 32-character hex id with no dashes. Each new post starts
                // open with Source "player".
                var c = new BountyContract
                {
                    Id = System.Guid.NewGuid().ToString("N"), Source = "player",
                    AuthorUid = player.PlayerUID, AuthorName = player.PlayerName,
                    Kind = kind, TargetCode = targetCode, Demand = demand,
                    CustomTitle = title, CustomDescription = description,
                    CreatedTotalDays = sapi.World.Calendar.TotalDays, State = "open"
                };
                // A result of 0 leaves ExpireTotalDays unset, so the contract has no deadline. For
                // example, a post created on day 100 with 5 resolved days expires on day 105.
                double expireDaysResolved = RollPlayerTaskExpireDays(expireDays);
                if (expireDaysResolved > 0)
                    c.ExpireTotalDays = c.CreatedTotalDays + expireDaysResolved;
                // The reward text is read from the inventory before Deposit runs.
                var rewardSummary = SummarizeEscrow(escrowInv);
                // If Deposit fails, the contract object is discarded and the board stays
                // unchanged.
                if (!escrow.Deposit(state, c, escrowInv))
                    return "brinevan:bounty-error-escrow-empty";
                state.Contracts.Add(c);
                // Records the post time under the author's id in LastPostTotalDays, which is part
                // of the state handed to the validator.
                state.LastPostTotalDays[player.PlayerUID] = c.CreatedTotalDays;
                QuestLog.Important("players/player-rewards", "[Bounty] {0} posted contract {1} ({2} x{3} {4})",
                    player.PlayerName, c.Id, kind, demand, targetCode);
                BroadcastContractPosted(player, c, rewardSummary);
                // A failure in the achievement event is logged and does not undo the post.
                try
                {
                    sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>(true)?.FireEvent(player,
                        new VsQuest.Achievements.TrackerEvent { Type = "bountypost", Code = kind });
                }
                catch (System.Exception ex) { QuestLog.Warning("quests/quest-events", "[Bounty] achievement event failed: {0}", ex); }
                BoardChanged?.Invoke();
                return null;
            }
            catch (System.Exception ex)
            {
                QuestLog.Error("players/player-rewards", "[Bounty] PostContract failed for player {0}: {1}", player?.PlayerName, ex);
                return "brinevan:bounty-error-failed";
            }
        }

        /// <summary>Announces a fresh player task to the chat relay with everything a passer-by
        /// needs to decide whether to pick it up: who's asking, the title, what to do, and the
        /// reward.</summary>
        internal void BroadcastContractPosted(IServerPlayer player, BountyContract contract, string rewardText)
        {
            try
            {
                generator.ResolveTargetName(contract);
                var info = new DiscordBountyPostInfo
                {
                    AuthorName  = contract.AuthorName ?? player?.PlayerName,
                    Title       = string.IsNullOrWhiteSpace(contract.CustomTitle) ? LocalizationUtils.GetSafe("brinevan:bounty-title") : contract.CustomTitle,
                    Description = contract.CustomDescription,
                    KindText    = LocalizationUtils.GetSafe("brinevan:bounty-kind-" + contract.Kind),
                    TargetText  = contract.Kind == "kill_player"
                                  ? contract.TargetPlayerName
                                  : $"{contract.TargetName ?? contract.TargetCode} ×{contract.Demand}",
                    RewardText  = rewardText,
                    ExpireDays  = contract.ExpireTotalDays > 0
                                  ? System.Math.Max(0, contract.ExpireTotalDays - sapi.World.Calendar.TotalDays)
                                  : 0,
                };
                GlobalChatBroadcastUtil.BroadcastBountyPost(info);
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("system/errors", "[Bounty] Discord post broadcast failed: {0}", ex);
            }
        }

        /// <summary>
        /// Builds text such as "name ×4, name ×12" with one entry per occupied slot. It returns
        /// null for a null inventory or one whose slots are all empty.
        /// </summary>
        internal static string SummarizeEscrow(IInventory escrowInv)
        {
            if (escrowInv == null) return null;
            var parts = new List<string>();
            foreach (var slot in escrowInv)
            {
                var stack = slot?.Itemstack;
                if (stack == null) continue;
                parts.Add($"{stack.GetName()} ×{stack.StackSize}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }

        /// <summary>
        /// The contract must be open, not posted by this player, and, for kill_player, not aimed at
        /// this player, and the player must also be under their claim limit. Only after all of
        /// these checks pass does the bridge create the quest and the contract become claimed.
        /// </summary>
        public string Accept(IServerPlayer player, string contractId)
        {
            var c = FindOpen(contractId);
            if (c == null) return "brinevan:bounty-error-not-open";
            if (c.AuthorUid == player.PlayerUID) return "brinevan:bounty-error-own-contract";
            if (c.Kind == "kill_player" && c.TargetPlayerUid == player.PlayerUID) return "brinevan:bounty-error-target-self";
            var limitKey = CheckLimits(player, c);
            if (limitKey != null) return limitKey;   // don't bridge.AcceptFor before the limit check passes
            bridge.AcceptFor(player, c);
            c.State = "claimed";
            c.ClaimedByUid = player.PlayerUID;
            c.ClaimedByName = player.PlayerName;
            c.ClaimedTotalDays = sapi.World.Calendar.TotalDays;
            QuestLog.Info("quests/quest-events", "[Bounty] {0} accepted contract {1}", player.PlayerName, c.Id);
            BoardChanged?.Invoke();
            return null;
        }

        /// <summary>Concurrent caps — standing contracts politely feed one player forever otherwise.</summary>
        private string CheckLimits(IServerPlayer player, BountyContract contract)
        {
            // Server contracts are always capped by MaxActiveServerContracts. Player contracts are
            // capped only when MaxActiveClaimsPerPlayer is above 0. For example, with a cap of 3,
            // a player already holding 3 claimed server contracts is refused a fourth.
            if (contract.Source == "server")
            {
                //only currently claimed server contracts count
                int active = CountClaimed(player.PlayerUID, c => c.Source == "server");
                if (active >= config.MaxActiveServerContracts) return "brinevan:bounty-error-active-limit";
            }
            else if (config.PlayerTasks.MaxActiveClaimsPerPlayer > 0)
            {
                int active = CountClaimed(player.PlayerUID, c => c.Source == "player");
                if (active >= config.PlayerTasks.MaxActiveClaimsPerPlayer) return "brinevan:bounty-error-claim-limit";
            }
            return null;
        }

        /// <summary>
        /// Counts this player's claimed contracts, then narrows the result with the source filter.
        /// </summary>
        private int CountClaimed(string playerUid, System.Predicate<BountyContract> filter)
        {
            return state.Contracts.FindAll(c => c.State == "claimed" && c.ClaimedByUid == playerUid)
                                  .FindAll(filter).Count;
        }

        /// <summary>Completes a claimed contract from the bounty board.</summary>
        public string TurnIn(IServerPlayer player, string contractId)
        {
            // The contract must be claimed by the caller and judged completable by the bridge
            // before the shared completion path runs without force.
            var c = FindClaimedBy(contractId, player.PlayerUID);
            if (c == null) return "brinevan:bounty-error-not-claimed";
            if (!bridge.IsCompletable(player, c))
                return "brinevan:bounty-error-not-completable";
            return CompleteContract(player, c, false);
        }

        /// <summary>
        /// Shared completion path: turns the contract in through the bridge (`force` skips the
        /// bridge's own completion check), then finalizes it — server contracts pay their
        /// reward, player contracts become a fulfilled parcel awaiting collection.
        /// </summary>
        public string CompleteContract(IServerPlayer player, BountyContract contract, bool force)
        {
            // Checked again here because this public entry point can also be reached with force,
            // bypassing TurnIn's checks.
            if (contract.State != "claimed" || contract.ClaimedByUid != player.PlayerUID)
                return "brinevan:bounty-error-not-claimed";
            // Makes sure the runtime quest exists before turn-in, for example when a claim has
            // outlived a reload.
            bridge.EnsureRuntimeQuest(contract);
            // _contractCompletionInFlight: bridge.TurnIn may complete the quest SYNCHRONOUSLY
            // (step already satisfied), firing OnRuntimeQuestCompleted while the contract is
            // still "claimed" (do not pay here — the writes below are ours).
            _contractCompletionInFlight.Add(contract.Id);
            bool ok;
            try
            {
                // The finally block removes the guard even if TurnIn throws. Otherwise the id
                // would stay in the set and every later quest-completed event for it would be
                // ignored.
                ok = bridge.TurnIn(player, contract, force);
            }
            finally
            {
                _contractCompletionInFlight.Remove(contract.Id);
            }
            // When the bridge refuses, the contract stays claimed and nothing is paid.
            if (!ok) return "brinevan:bounty-error-not-completable";

            FinalizeCompletion(player, contract);
            return null;
        }

        /// <summary>
        /// Matches the completed quest to a claimed contract by claimer id and runtime quest id,
        /// ignoring case. If no such contract exists, it does nothing.
        /// </summary>
        public void OnRuntimeQuestCompleted(IServerPlayer player, string questId)
        {
            if (state == null || player == null || string.IsNullOrEmpty(questId)) return;
            var c = state.Contracts.Find(x => x.State == "claimed"
                && string.Equals(x.ClaimedByUid, player.PlayerUID, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.GetRuntimeQuestId(), questId, System.StringComparison.OrdinalIgnoreCase));
            if (c == null) return;
            if (_contractCompletionInFlight.Contains(c.Id)) return; // TurnIn synchronous window — caller pays.

            FinalizeCompletion(player, c);
        }

        /// <summary>
        /// Player contracts become "fulfilled" and stay on the board for Collect. Server contracts
        /// are paid and removed immediately. The claimer then gets a notification and an
        /// achievement event in both cases.
        /// </summary>
        private void FinalizeCompletion(IServerPlayer player, BountyContract contract)
        {
            if (contract.Source == "player")
            {
                if (contract.Kind == "gather_item")
                    StoreGatheredItemsForAuthor(contract);
                NotifyAuthorFulfilled(player, contract);
                // Announces on the external chat relay that the claimer finished the author's
                // order, naming it by custom title, then target name, then target code.
                GlobalChatBroadcastUtil.BroadcastToDiscord(
                    $"{player.PlayerName} выполнил заказ {contract.AuthorName}: {contract.CustomTitle ?? contract.TargetName ?? contract.TargetCode}",
                    DiscordBroadcastKind.Generic);
                // "Fulfilled" is phase 1 of a two-step contract — the parcel still has to be collected.
                contract.ExpireTotalDays = 0;
                contract.State = "fulfilled";

                // Credit the author's "bounty fulfilled" achievement, queued until the author is online.
                if (!string.IsNullOrWhiteSpace(contract.AuthorUid))
                {
                    // Counts fulfilments per author in the saved state. For example, two
                    // fulfilments while the author is offline become one event with Quantity 2
                    // when FlushPendingFulfilled runs for them.
                    var pendingByAuthor = state.PendingFulfilledByAuthor ??= new Dictionary<string, int>();
                    pendingByAuthor[contract.AuthorUid] = pendingByAuthor.GetValueOrDefault(contract.AuthorUid) + 1;
                    var authorOnline = QuestOnlinePlayers.GetByUid(contract.AuthorUid);
                    if (authorOnline != null) FlushPendingFulfilled(authorOnline);
                }
            }
            else
            {
                // The reward is paid before the contract leaves the list.
                PayReward(player, contract);
                contract.State = "completed";
                state.Contracts.Remove(contract);
            }

            // Sent to the claimer for both server and player contracts.
            sapi.SendMessage(player, GlobalConstants.InfoLogChatGroup, LocalizationUtils.GetSafe("brinevan:bounty-completed"), EnumChatType.Notification);

            try
            {
                sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>(true)?.FireEvent(player,
                    new VsQuest.Achievements.TrackerEvent { Type = "bounty", Code = contract.Source, Extra = contract.Kind });
            }
            catch (System.Exception ex) { QuestLog.Warning("quests/quest-events", "[Bounty] achievement event failed: {0}", ex); }

            QuestLog.Important("players/player-rewards", "[Bounty] {0} completed contract {1}", player.PlayerName, contract.Id);
            BoardChanged?.Invoke();
        }

        /// <summary>Credits the "bounty fulfilled" achievement trigger for player-contract
        /// completions that happened while `author` was offline. Also called at fulfill time
        /// when the author is already online.</summary>
        public void FlushPendingFulfilled(IServerPlayer author)
        {
            // The entry is removed before the event fires, so each pending count is delivered at
            // most once.
            if (author == null || state?.PendingFulfilledByAuthor == null) return;
            if (!state.PendingFulfilledByAuthor.TryGetValue(author.PlayerUID, out var count) || count <= 0) return;
            state.PendingFulfilledByAuthor.Remove(author.PlayerUID);
            try
            {
                sapi.ModLoader.GetModSystem<VsQuest.Achievements.AchievementSystem>(true)?.FireEvent(author,
                    new VsQuest.Achievements.TrackerEvent { Type = "bountyfulfilled", Code = "*", Quantity = count });
            }
            catch (System.Exception ex) { QuestLog.Warning("quests/quest-events", "[Bounty] achievement event failed: {0}", ex); }
        }

        /// <summary>Pays the reward by contract source: server contracts draw the fund,
        /// player contracts drain the escrow stacks.</summary>
        private void PayReward(IServerPlayer player, BountyContract contract)
        {
            // For server contracts, fund.Payout always runs. The contract's own currency rewards
            // are added only when the fund is disabled, while reputation rewards are added either
            // way. Entries with blank keys or amounts of zero or less are skipped, and so is
            // everything if the progression system is missing.
            if (contract.Source == "server")
            {
                var progression = sapi.ModLoader.GetModSystem<PlayerProgressionSystem>(true);
                fund.Payout(state, contract, player);
                if (!config.Fund.Enabled)
                {
                    // fund disabled → contract-authored currency award still applies
                    foreach (var rw in contract.Rewards)
                        if (!string.IsNullOrWhiteSpace(rw.CurrencyKey) && rw.CurrencyAmount > 0)
                            progression?.AddCurrency(player.PlayerUID, rw.CurrencyKey, rw.CurrencyAmount);
                }
                foreach (var rw in contract.Rewards)
                    if (!string.IsNullOrWhiteSpace(rw.ReputationKey) && rw.ReputationAmount > 0)
                        progression?.AddReputation(player.PlayerUID, rw.ReputationKey, rw.ReputationAmount);
            }
            else
            {
                // For player contracts, pays the escrow to the completing player, then stores any
                // gathered items and notifies the author.
                escrow.Payout(state, contract, player);
                StoreGatheredItemsForAuthor(contract);
                NotifyAuthorFulfilled(player, contract);
            }
        }

        /// <summary>Pings the lot's author the moment their lot is fulfilled.</summary>
        private void NotifyAuthorFulfilled(IServerPlayer player, BountyContract contract)
        {
            // An author who is offline gets no message here.
            var author = QuestOnlinePlayers.GetByUid(contract.AuthorUid);
            if (author == null) return;

            // Gather contracts use the "fulfilled" text, because their items still wait to be
            // collected. Every other kind uses the "completed" text.
            if (contract.Kind == "gather_item")
                sapi.SendMessage(author, GlobalConstants.InfoLogChatGroup, LocalizationUtils.GetSafe("brinevan:bounty-your-contract-fulfilled", player.PlayerName), EnumChatType.Notification);
            else
                sapi.SendMessage(author, GlobalConstants.InfoLogChatGroup, LocalizationUtils.GetSafe("brinevan:bounty-your-contract-completed", player.PlayerName), EnumChatType.Notification);
        }

        /// <summary>Player-contract gather_item completions: the author's share of the demand is
        /// held as a pending parcel to collect, and a tax cut goes into the fund.</summary>
        private void StoreGatheredItemsForAuthor(BountyContract contract)
        {
            // Acts only for player gather_item contracts with a positive demand and a target that
            // resolves to a concrete item or block. Tag targets resolve to nothing, so they store
            // no parcel.
            if (contract?.Source != "player" || contract.Kind != "gather_item") return;
            if (contract.Demand <= 0) return;
            var collectible = ResolveTargetCollectible(contract.TargetCode);
            if (collectible == null) return;

            // The tax share is clamped to [0, 1] and defaults to 0.10 when not configured. With
            // Demand 25 and a 0.10 tax: floor(2.5) = 2 items go to the fund, and 23 are held for
            // the author to collect.
            var authorTax = System.Math.Max(0.0, System.Math.Min(1.0, config?.PlayerTasks?.AuthorTaxPercent ?? 0.10));
            int authorAmount = (int)System.Math.Floor(contract.Demand * authorTax);
            int playerAmount = System.Math.Max(0, contract.Demand - authorAmount);

            if (playerAmount > 0)
            {
                // This replaces any pending list the contract already had.
                contract.PendingItemStackBytes = SerializeSplitStack(collectible, playerAmount);
            }

            // The fund's share is appended as serialized stacks to Fund.ItemStackBytes. It is
            // skipped when the state has no fund.
            if (authorAmount > 0 && state?.Fund != null)
            {
                //give author tax into fund directly (max-stack splits)
                GiveSplitStack(null, collectible, authorAmount, state.Fund.ItemStackBytes);
            }
        }

        /// <summary>Delivers a fulfilled parcel. The author of a gather contract collects the
        /// pending items; a player contract's escrow pays whoever claimed it. The contract is
        /// retired once nothing is owed.</summary>
        public string Collect(IServerPlayer player, string contractId)
        {
            // Looks the contract up by id in any state, then requires it to be fulfilled.
            var c = state?.Contracts.Find(x => x.Id == contractId);
            if (c == null) return "brinevan:bounty-error-not-open";
            if (c.State != "fulfilled") return "brinevan:bounty-error-not-fulfilled";

            // The author of a gather contract receives every pending stack. Stacks that fail to
            // deserialize are skipped, and the list is cleared afterwards.
            if (c.Kind == "gather_item" && c.AuthorUid == player.PlayerUID)
            {
                if (c.PendingItemStackBytes != null)
                {
                    foreach (var bytes in c.PendingItemStackBytes)
                    {
                        var stack = Deserialize(bytes);
                        if (stack != null) player.TryGiveOrDrop(stack);
                    }

                    c.PendingItemStackBytes = null;
                }
            }
            else if (c.Source == "player" && c.ClaimedByUid == player.PlayerUID)
            {
                // The escrow goes to whoever claimed the contract.
                escrow.Payout(state, c, player);
            }
            else
            {
                // Anyone who is neither that gather author nor the claimer of a player contract is
                // refused.
                return "brinevan:bounty-error-not-collectible";
            }

            // The contract is retired only when no gather items are pending and no escrow entry
            // remains for its id. For example, once a gather author has collected while escrow is
            // still held, the contract stays fulfilled until the claimer collects.
            bool allCollected = (c.Kind != "gather_item" || c.PendingItemStackBytes == null)
                             & !state.EscrowStacksByContract.ContainsKey(c.Id);
            if (allCollected)
            {
                c.State = "completed";
                state.Contracts.Remove(c);
            }
            QuestLog.Important("players/player-rewards", "[Bounty] {0} collected fulfilled contract {1}", player.PlayerName, c.Id);
            BoardChanged?.Invoke();
            return null;
        }

        /// <summary>
        /// Splits the total into stacks of at most MaxStackSize, treating that size as at least 1.
        /// For example, 150 with a max of 64 gives 64, 64 and 22. A stack that fails to serialize
        /// is logged and left out of the result, but it is still subtracted from the total.
        /// </summary>
        private List<byte[]> SerializeSplitStack(CollectibleObject collectible, int total)
        {
            if (collectible == null || total <= 0) return new List<byte[]>();
            int maxStack = System.Math.Max(1, collectible.MaxStackSize);
            var result = new List<byte[]>();
            while (total > 0)
            {
                int amt = System.Math.Min(total, maxStack);
                var s = new ItemStack(collectible, amt);
                try
                {
                    result.Add(s.ToBytes());
                }
                catch (System.Exception ex)
                {
                    QuestLog.Warning("system/errors", "[BountyLifecycle] Failed to serialize gathered stack: {0}", ex);
                }
                total -= amt;
            }

            return result;
        }

        /// <summary>
        /// Returns null for missing or empty bytes. Otherwise it rebuilds the stack and resolves it
        /// against the world so its collectible is set, and any error is logged and yields null.
        /// </summary>
        private ItemStack Deserialize(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                var s = new ItemStack(bytes);
                s.ResolveBlockOrItem(sapi.World);
                return s;
            }
            catch (System.Exception ex)
            {
                QuestLog.Warning("system/errors", "[BountyLifecycle] Failed to deserialize pending stack: {0}", ex);
                return null;
            }
        }

        /// <summary>
        /// Tries the code in a fixed order. "tag:" codes resolve to null. Wildcard codes return the
        /// first matching item, then the first matching block. Exact codes return the item, then
        /// the block. Failing those, it takes the first item whose code starts with the code plus
        /// "-", then any item whose code starts with the code. Only the exact and wildcard steps
        /// consider blocks.
        /// </summary>
        private CollectibleObject ResolveTargetCollectible(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            if (code.StartsWith("tag:", System.StringComparison.OrdinalIgnoreCase)) return null;
            if (code.Contains("*"))
            {
                foreach (var item in sapi.World.Items)
                {
                    var c = item.Code?.ToString();
                    if (c != null && BountyTargetValidator.WildcardMatch(c, code)) return item;
                }
                foreach (var block in sapi.World.Blocks)
                {
                    var c = block.Code?.ToString();
                    if (c != null && BountyTargetValidator.WildcardMatch(c, code)) return block;
                }
                return null;
            }
            // CreateOrNull yields null for a code it cannot parse, which sends the lookup straight
            // to the prefix fallbacks.
            var asset = AssetLocation.CreateOrNull(code);
            if (asset != null)
            {
                var item = sapi.World.GetItem(asset) ?? (CollectibleObject)sapi.World.GetBlock(asset);
                if (item != null) return item;
            }
            //variant code fallback
            foreach (var item in sapi.World.Items)
            {
                if (item.Code?.ToString().StartsWith(code + "-", System.StringComparison.OrdinalIgnoreCase) ?? false) return item;
            }
            foreach (var item in sapi.World.Items)
            {
                if (item.Code?.ToString().StartsWith(code, System.StringComparison.OrdinalIgnoreCase) ?? false) return item;
            }
            return null;
        }

        /// <summary>
        /// Ignores a null player or stack, and otherwise gives the stack or drops it at the player.
        /// </summary>
        private void GiveStack(IServerPlayer player, ItemStack stack)
        {
            if (player == null || stack == null) return;
            player.TryGiveOrDrop(stack);
        }

        /// <summary>Drops a (possibly > max-stack) amount as legal stacks.</summary>
        private void GiveSplitStack(IServerPlayer player, CollectibleObject collectible, int total, List<byte[]> fundBytes = null)
        {
            // Produces the same split as SerializeSplitStack. Each stack goes to the player when
            // one is given, otherwise it is serialized into fundBytes, and with neither target the
            // stacks are built and discarded.
            if (collectible == null || total <= 0) return;
            int maxStack = System.Math.Max(1, collectible.MaxStackSize);
            while (total > 0)
            {
                int amt = System.Math.Min(total, maxStack);
                var s = new ItemStack(collectible, amt);
                if (player != null) GiveStack(player, s);
                else if (fundBytes != null) fundBytes.Add(s.ToBytes());
                total -= amt;
            }
        }
        /// <summary>
        /// Only the current claimer can abandon a contract. It returns to the open board, while
        /// ExpireTotalDays is left as it was, so any deadline keeps counting.
        /// </summary>
        public string Abandon(IServerPlayer player, string contractId)
        {
            var c = FindClaimedBy(contractId, player.PlayerUID);
            if (c == null) return "brinevan:bounty-error-not-claimed";
            bridge.Abandon(player, c);
            c.State = "open";
            c.ClaimedByUid = null;
            c.ClaimedByName = null;
            c.ClaimedTotalDays = 0; // back on the board, no longer on a claim timer
            BoardChanged?.Invoke();
            return null;
        }

        /// <summary>
        /// Only the author of an open player contract can cancel it. The escrow is refunded before
        /// the contract is removed, and claimed or fulfilled contracts cannot be cancelled.
        /// </summary>
        public string CancelPost(IServerPlayer player, string contractId)
        {
            var c = state.Contracts.Find(x => x.Id == contractId);   // id is unique across open/claimed/fulfilled
            if (c == null) return "brinevan:bounty-error-not-open";
            if (c.Source != "player") return "brinevan:bounty-error-not-open";
            if (c.AuthorUid != player.PlayerUID) return "brinevan:bounty-error-not-author";
            if (c.State != "open") return "brinevan:bounty-error-not-open";
            escrow.Refund(state, c);
            c.State = "cancelled";
            state.Contracts.Remove(c);
            BoardChanged?.Invoke();
            return null;
        }

        /// <summary>
        /// Collects every open or claimed contract whose deadline has passed. A contract with a
        /// deadline of 0 never expires.
        /// </summary>
        private void SweepExpiry()
        {
            double nowDays = sapi.World.Calendar.TotalDays;
            var expired = state.Contracts.FindAll(c =>
                c.ExpireTotalDays > 0 && c.ExpireTotalDays <= nowDays &&
                (c.State == "open" || c.State == "claimed"));
            foreach (var c in expired)
            {
                // Abandons through the claimer's id rather than a player object, so it works while
                // the claimer is offline. Server contracts then release their fund hold, and
                // player contracts refund their escrow.
                if (c.State == "claimed") bridge.AbandonByUid(c.ClaimedByUid, c);
                if (c.Source == "server") fund.Release(state, c.Id); else escrow.Refund(state, c);
                c.State = "expired";
                state.Contracts.Remove(c);
            }
            if (expired.Count > 0) BoardChanged?.Invoke();
        }

        /// <summary>Player-post deadline in calendar days. No chosen deadline (0) means none.
        /// A chosen deadline is clamped to the configured [min, max] range; otherwise
        /// config.ExpireDays applies, and if that's 0 a random roll in [min, max].</summary>
        private double RollPlayerTaskExpireDays(double chosenExpireDays = 0d)
        {
            // Without a player-task config there is never a deadline.
            var playerTasks = config?.PlayerTasks;
            if (playerTasks == null) return 0d;

            if (chosenExpireDays == 0d)
                return 0d;

            // The minimum is floored at 0 and the maximum is raised to at least the minimum. For
            // example, min 3 and max 1 become [3, 3].
            double minDays = System.Math.Max(0d, playerTasks.ExpireDaysMin);
            double maxDays = System.Math.Max(minDays, playerTasks.ExpireDaysMax);

            // A positive choice is clamped into [min, max]. With [1, 7], a choice of 10 gives 7
            // and a choice of 0.5 gives 1.
            if (chosenExpireDays > 0d && maxDays > 0d)
                return System.Math.Max(minDays, System.Math.Min(maxDays, chosenExpireDays));

            // Reached only for a negative choice, or when the maximum is 0. A positive fixed
            // ExpireDays value then wins.
            if (playerTasks.ExpireDays > 0d)
                return playerTasks.ExpireDays;

            if (maxDays <= 0d)
                return 0d;

            // Rolls uniformly in [min, max). For example, min 2, max 6 and a roll of 0.25 give 3
            // days.
            return minDays + rng.NextDouble() * (maxDays - minDays);
        }

        /// <summary>
        /// Matches only open contracts, and returns null before Load has run.
        /// </summary>
        public BountyContract FindOpen(string contractId)
        {
            return state?.Contracts.Find(c => c.Id == contractId && c.State == "open");
        }

        /// <summary>
        /// Matches only contracts claimed by the given player.
        /// </summary>
        public BountyContract FindClaimedBy(string contractId, string playerUid)
        {
            return state?.Contracts.Find(c => c.Id == contractId && c.State == "claimed" && c.ClaimedByUid == playerUid);
        }

        /// <summary>Lookup without state filter.</summary>
        public BountyContract Find(string contractId)
        {
            return state?.Contracts.Find(c => c.Id == contractId);
        }

        /// <summary>
        /// Returns every claimed kill_player contract where the killer is the claimer and the
        /// victim is the target. More than one may match.
        /// </summary>
        public List<BountyContract> FindPvPContracts(string targetPlayerUid, string killerUid)
        {
            return state.Contracts.FindAll(c => c.Kind == "kill_player" && c.State == "claimed" && c.TargetPlayerUid == targetPlayerUid && c.ClaimedByUid == killerUid);
        }
    }
}
