namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Resolves a player's UID from a typed name. Implemented by <c>PlayerAchievementManager</c>
    /// (scans every online player + every offline player file the server knows about).
    /// Lower coupling means the bounty module doesn't have to know about achievements.
    /// </summary>
    public interface IPlayerProfileLookup
    {
        /// <summary>Case-insensitive name → UID resolution. Returns null if unknown.</summary>
        string ResolveUidByName(string playerName);
    }
}
