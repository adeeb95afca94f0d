using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Server-side validation for player-posted contracts. Enforces cooldowns,
    /// per-player max active posts, and allowed kind/targets from <see cref="BountyConfig.PlayerTasks"/>.
    /// All checks run on the server regardless of what the client GUI shows,
    /// so a player cannot bypass limits by crafting a custom packet.
    /// </summary>
    public class BountyPostValidator
    {
        private readonly ICoreServerAPI sapi;
        private readonly BountyConfig config;
        private readonly BountyTargetValidator targetValidator;

        public BountyPostValidator(ICoreServerAPI sapi, BountyConfig config)
        {
            this.sapi = sapi;
            this.config = config;
            this.targetValidator = new BountyTargetValidator(sapi);
        }

        /// <summary>
        /// Checks the player-submitted fields against the config and the board state.
        /// Returns null if the post is allowed, otherwise an error key.
        /// </summary>
        public string Validate(
            BountyBoardState state,
            IServerPlayer player,
            string kind,
            string targetCode,
            int demand,
            string title,
            string description)
        {
            var cfg = config?.PlayerTasks;
            // A missing PlayerTasks section counts as disabled, so every later check can read cfg
            // without a null test.
            if (cfg == null || !cfg.Enabled) return "brinevan:bounty-error-posts-disabled";

            if (string.IsNullOrWhiteSpace(kind) || cfg.AllowedKinds == null || !cfg.AllowedKinds.Contains(kind))
                return "brinevan:bounty-error-kind-not-allowed";

            // kill_player bounties are never player-posted.
            if (kind == "kill_player")
                return "brinevan:bounty-error-kind-not-allowed";

            // A MaxDemand of zero or less means no upper bound; the lower bound of 1 always
            // applies.
            if (demand < 1 || (cfg.MaxDemand > 0 && demand > cfg.MaxDemand))
                return "brinevan:bounty-error-demand";

            // Target lookup runs after the cheap field checks, since it may scan every registered
            // item, block or entity.
            if (!targetValidator.CanTrackTarget(kind, targetCode))
                return "brinevan:bounty-error-target";

            // Blank or whitespace titles skip the length check entirely, so an empty title passes
            // here.
            if (!string.IsNullOrWhiteSpace(title) && title.Length > cfg.MaxTitleLength)
                return "brinevan:bounty-error-title";

            if (!string.IsNullOrWhiteSpace(description) && description.Length > cfg.MaxDescriptionLength)
                return "brinevan:bounty-error-description";

            if (cfg.MaxActivePostsPerPlayer > 0)
            {
                // Only open and claimed player posts count toward the cap; posts in any other
                // state free up a slot.
                int active = state.Contracts.FindAll(c =>
                    c.Source == "player" && c.AuthorUid == player.PlayerUID
                    && (c.State == "open" || c.State == "claimed")).Count;
                // With a cap of 3, a player holding 3 active posts is refused the fourth.
                if (active >= cfg.MaxActivePostsPerPlayer)
                    return "brinevan:bounty-error-max-posts";
            }

            double now = sapi.World.Calendar.TotalDays;
            // The cooldown is in hours but the calendar is in game days: 12 hours is 0.5 days, so
            // a post at day 10.2 blocks new posts until day 10.7. A player with no recorded post
            // is never on cooldown.
            if (cfg.PostCooldownHours > 0d && state.LastPostTotalDays.TryGetValue(player.PlayerUID, out double lastPost)
                && now - lastPost < cfg.PostCooldownHours / 24d)
                return "brinevan:bounty-error-cooldown";

            return null;
        }

        /// <summary>
        /// Returns null if the escrow inventory holds valid rewards, otherwise an error key.
        /// </summary>
        public string ValidateEscrow(IInventory escrowInv)
        {
            var cfg = config?.PlayerTasks;
            if (cfg == null || !cfg.Enabled) return "brinevan:bounty-error-posts-disabled";

            if (escrowInv == null) return "brinevan:bounty-error-escrow-empty";

            int slotsReported = 0;
            foreach (var slot in escrowInv)
            {
                // Empty slots are skipped, not rejected, so rewards may sit in any slots of the
                // escrow.
                if (slot == null || slot.Empty) continue;
                // A non-empty slot with no collectible or a non-positive stack fails the whole
                // escrow rather than being ignored.
                if (slot.Itemstack?.Collectible == null || slot.Itemstack.StackSize <= 0)
                    return "brinevan:bounty-error-reward";
                slotsReported++;
            }
            if (slotsReported == 0) return "brinevan:bounty-error-escrow-empty";
            // RewardSlotCount limits how many slots are filled, not how many items in total.
            if (slotsReported > cfg.RewardSlotCount) return "brinevan:bounty-error-reward";

            return null;
        }
    }
}
