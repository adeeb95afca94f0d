/*
 * Holds the string codes of chat notification event kinds, so callers refer to each one by
 * constant instead of repeating the literal.
 */
namespace VsQuest
{
    public static class ChatNotifyEvents
    {
        /// <summary>
        /// Being const, each value is copied into any assembly that uses it when that assembly is
        /// compiled.
        /// </summary>
        public const string BossKill = "bosskill";
        public const string PlayerKilledByBoss = "playerkilledbyboss";
        /// <summary>
        /// The encounter codes share the "encounter-" prefix followed by the stage they report.
        /// </summary>
        public const string EncounterPreparation = "encounter-preparation";
        public const string EncounterCompletion = "encounter-completion";
        public const string EncounterFail = "encounter-fail";
        public const string EncounterAwaken = "encounter-awaken";
        public const string EncounterRotation = "encounter-rotation";
        public const string EncounterModifier = "encounter-modifier";
        public const string Achievement = "achievement";
        public const string Quest = "quest";
        public const string CaseReward = "casereward";
        public const string Reroll = "reroll";
    }
}
