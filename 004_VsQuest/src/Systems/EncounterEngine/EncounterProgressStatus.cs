namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// The status numbers of an encounter HUD snapshot: the values of EncounterStatus the server
    /// writes into EncounterHudSnapshot.status.
    /// </summary>
    public static class EncounterProgressStatus
    {
        public const int Idle = (int)EncounterStatus.Idle;
        public const int Active = (int)EncounterStatus.Active;
        public const int Cooldown = (int)EncounterStatus.Cooldown;
        public const int Completed = (int)EncounterStatus.Completed;
        public const int Failed = (int)EncounterStatus.Failed;
        public const int Preparing = (int)EncounterStatus.Preparing;
    }

    /// <summary>How an encounter fight ended, as the fight timer shows it: Passed is a completed encounter.</summary>
    public enum EncounterPhase
    {
        Passed = EncounterStatus.Completed,
        Failed = EncounterStatus.Failed
    }
}
