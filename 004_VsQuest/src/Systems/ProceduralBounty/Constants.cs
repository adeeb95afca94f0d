/*
 * String constants for bounty kinds, states and sources. Kind values use snake_case, while state
 * and source values are single lowercase words.
 */
namespace VsQuest.Systems.ProceduralBounty
{
    public static class BountyKinds
    {
        /// <summary>
        /// Each kind joins a verb and a target with an underscore, for example "kill_entity".
        /// </summary>
        public const string KillEntity = "kill_entity";
        public const string GatherItem = "gather_item";
        public const string BreakBlock = "break_block";
        public const string KillPlayer = "kill_player";
        public const string CompleteEncounter = "complete_encounter";
    }

    /// <summary>
    /// The six states are separate strings, and Fulfilled ("fulfilled") and Completed ("completed")
    /// are not the same value.
    /// </summary>
    public static class BountyStates
    {
        public const string Open = "open";
        public const string Claimed = "claimed";
        public const string Fulfilled = "fulfilled";
        public const string Completed = "completed";
        public const string Expired = "expired";
        public const string Cancelled = "cancelled";
    }

    public static class BountySources
    {
        /// <summary>Issued by the server (random rotation).</summary>
        public const string Server = "server";
        /// <summary>Issued by a specific player (posted via /bounty post).</summary>
        public const string Player = "player";
    }
}
