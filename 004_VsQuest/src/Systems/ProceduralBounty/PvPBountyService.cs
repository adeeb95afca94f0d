/*
 * Lets players post kill-player bounty contracts backed by escrowed items, and completes those
 * contracts automatically when the target is killed by another player. Posting runs a series of
 * checks: PvP must be enabled, the target must resolve, it cannot be the author, the per-target
 * limit must not be exceeded, and three cooldowns must have passed. After that it builds the
 * contract, clamps its expiry and requires an escrow deposit. Only then does it write the contract
 * and the cooldown timestamps into the shared lifecycle state. Completion hooks the server's
 * PlayerDeath event in the constructor and hands any matching contracts to the lifecycle service.
 */
using System;
using VsQuest.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;


namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Handles PvP-specific bounty logic: posting, completion tracking.
    /// </summary>
    public class PvPBountyService
    {
        private readonly ICoreServerAPI sapi;
        private readonly BountyConfig config;
        private readonly BountyLifecycleService lifecycle;
        private readonly BountyEscrowService escrow;

        public IPlayerProfileLookup ProfileLookup { get; set; }

        public PvPBountyService(ICoreServerAPI sapi, BountyConfig config, BountyLifecycleService lifecycle, BountyEscrowService escrow)
        {
            this.sapi = sapi;
            this.config = config;
            this.lifecycle = lifecycle;
            this.escrow = escrow;
            // The lookup can be replaced through the public setter. When it is null, no target can
            // be resolved and every post fails as an unknown target.
            ProfileLookup = new OfflinePlayerProfileLookup(sapi);

            // Subscribe to PvP death events
            sapi.Event.PlayerDeath += OnPlayerDeath;
        }

        /// <summary>
        /// Posts a new PvP contract (Kill Player) to the board.
        /// Returns null on success, or a localization error key on failure.
        ///
        /// <paramref name="expireDays"/> is used as the expiry when zero or positive (zero means no expiry);
        /// a negative value falls back to the <c>PvP.ExpireDays</c> config value.
        /// </summary>
        public string PostPvPContract(IServerPlayer author, string targetName, IInventory escrowInv, double expireDays = 0)
        {
            try
            {
                var pvpConfig = config?.PvP;
                if (pvpConfig == null || !pvpConfig.Enabled)
                    return "brinevan:bounty-error-pvp-disabled";

                var state = lifecycle.State;

                // Resolve target.
                string targetUid = ProfileLookup?.ResolveUidByName(targetName);
                if (string.IsNullOrWhiteSpace(targetUid))
                    return "brinevan:bounty-error-pvp-unknown-target";

                // The comparison uses the resolved UID rather than the typed name, so a player
                // cannot target themselves under a different name.
                if (targetUid == author.PlayerUID)
                    return "brinevan:bounty-error-pvp-self";

                // Max active kill-player contracts for this target
                if (pvpConfig.MaxActivePerTarget > 0)
                {
                    // Only open and claimed kill_player contracts on this target count toward the
                    // limit. For example, with a limit of 3 and three such contracts, the post is
                    // refused.
                    var activeForTarget = state.Contracts.FindAll(c =>
                        c.Kind == "kill_player" &&
                        c.TargetPlayerUid == targetUid &&
                        (c.State == "open" || c.State == "claimed"));

                    if (activeForTarget.Count >= pvpConfig.MaxActivePerTarget)
                        return "brinevan:bounty-error-pvp-target-limit";
                }

                // All cooldowns and the expiry time are measured in game calendar days.
                double total = sapi.World.Calendar.TotalDays;

                // Author post cooldown (global).
                if (pvpConfig.PostCooldownHours > 0 &&
                    state.LastPvPPostTotalDays.TryGetValue(author.PlayerUID, out double lastPost))
                {
                    // Hours are converted to days. For example, a 6-hour cooldown is 0.25 days, so
                    // a post made 0.2 days after the author's last one is refused.
                    if (total - lastPost < pvpConfig.PostCooldownHours / 24.0)
                        return "brinevan:bounty-error-cooldown";
                }

                // Per-target cooldown, regardless of which author posted last.
                if (pvpConfig.TargetCooldownHours > 0 &&
                    state.LastPvPTargetPostTotalDays.TryGetValue(targetUid, out double lastTargetPost))
                {
                    if (total - lastTargetPost < pvpConfig.TargetCooldownHours / 24.0)
                        return "brinevan:bounty-error-pvp-target-cooldown";
                }

                // Per-(author, target) pair cooldown.
                var pairKey = author.PlayerUID + ":" + targetUid;
                // The pair key joins the author UID and the target UID with a colon. The commit
                // step below writes under the same key.
                if (pvpConfig.PerAuthorTargetCooldownHours > 0 &&
                    state.LastPvPAuthorTargetPostTotalDays.TryGetValue(pairKey, out double lastPairPost))
                {
                    if (total - lastPairPost < pvpConfig.PerAuthorTargetCooldownHours / 24.0)
                        return "brinevan:bounty-error-pvp-author-target-cooldown";
                }

                // Create the PvP contract (escrow always required).
                var contract = new BountyContract
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Source = "player",
                    AuthorUid = author.PlayerUID,
                    AuthorName = author.PlayerName,
                    Kind = "kill_player",
                    TargetPlayerUid = targetUid,
                    TargetPlayerName = targetName,
                    Demand = 1,
                    CreatedTotalDays = total,
                    State = "open"
                };

                // Per-post expiry override, clamped to the configured range.
                double expDays = expireDays >= 0d ? expireDays : pvpConfig.ExpireDays;
                if (expDays > 0)
                {
                    // The bounds come from the PlayerTasks settings. For example, with a minimum
                    // of 1, a maximum of 7 and a request of 10 days, expDays becomes 7 and the
                    // contract expires 7 days after creation.
                    double lo = Math.Max(0d, config?.PlayerTasks?.ExpireDaysMin ?? 1d);
                    double hi = Math.Max(lo, config?.PlayerTasks?.ExpireDaysMax ?? expDays);
                    if (hi > 0) expDays = Math.Max(lo, Math.Min(hi, expDays));
                    contract.ExpireTotalDays = contract.CreatedTotalDays + expDays;
                }

                // Escrow required for PvP
                var summaryOfItems = BountyLifecycleService.SummarizeEscrow(escrowInv);
                // A failed deposit returns before anything is written to state, so no contract is
                // added and no cooldown begins.
                if (!escrow.Deposit(state, contract, escrowInv))
                    return "brinevan:bounty-error-escrow-empty";

                // Commit
                state.Contracts.Add(contract);
                // All three cooldown timestamps are recorded only after a successful post.
                state.LastPvPPostTotalDays[author.PlayerUID] = total;
                state.LastPvPTargetPostTotalDays[targetUid] = total;
                state.LastPvPAuthorTargetPostTotalDays[author.PlayerUID + ":" + targetUid] = total;

                QuestLog.Important("players/player-rewards", "[Bounty] {0} posted PvP contract on {1}", author.PlayerName, targetName);
                lifecycle.BroadcastContractPosted(author, contract, summaryOfItems);
                lifecycle.NotifyChanged();
                return null;
            }
            catch (Exception ex)
            {
                sapi.Logger.Error("[PvPBountyService] PostPvPContract failed for player {0}: {1}", author?.PlayerName, ex);
                // Any exception becomes the generic failure key instead of propagating to the
                // caller.
                return "brinevan:bounty-error-failed";
            }
        }

        private void OnPlayerDeath(IServerPlayer victim, DamageSource damageSource)
        {
            if (victim == null) return;

            // Only a cause entity that is an EntityPlayer backed by a server player counts as the
            // killer.
            var attacker = damageSource?.GetCauseEntity() as Vintagestory.API.Common.EntityPlayer;
            var killerPlayer = attacker?.Player as IServerPlayer;

            // Only process if killed by another player (not PvE, fall damage, etc.)
            if (killerPlayer == null || killerPlayer.PlayerUID == victim.PlayerUID)
                return;

            // Find active PvP contracts targeting this victim
            var pvpContracts = lifecycle.FindPvPContracts(victim.PlayerUID, killerPlayer.PlayerUID);

            // Each matching contract is completed for the killer, and a separate broadcast is sent
            // for each one.
            foreach (var contract in pvpContracts)
            {
                // Auto-complete the contract
                lifecycle.CompleteContract(killerPlayer, contract, true);

                // Announce
                sapi.BroadcastMessageToAllGroups(LocalizationUtils.GetSafe(
                    "brinevan:bounty-pvp-completed",
                    killerPlayer.PlayerName,
                    victim.PlayerName), EnumChatType.Notification);
            }
        }
    }
}
