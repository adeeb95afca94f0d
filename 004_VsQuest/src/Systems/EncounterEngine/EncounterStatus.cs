namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Idle is 0, the default. Preparing has the value 5.
    /// </summary>
    public enum EncounterStatus
    {
        Idle,
        Active,
        Cooldown,
        Completed,
        Failed,
        Preparing,
        Waiting,
        Inactive,
        Paused, NotStarted, Starting
    }
}
