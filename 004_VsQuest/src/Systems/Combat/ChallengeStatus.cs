using VsQuest.Achievements;

namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Outcome of a single challenge evaluator after an event or final-check.
    /// </summary>
    public enum ChallengeStatus : byte
    {
        /// <summary>
        /// OnTrack is 0, so an unset status reads as on track. The byte backing keeps each status
        /// to one byte.
        /// </summary>
        OnTrack,
        Failed,
        PendingEnd,
        Passed
    }
}
