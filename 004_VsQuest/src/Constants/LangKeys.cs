/*
 * Holds localization keys as compile-time strings, most under the brinevan: prefix. ModPrefix is
 * declared after the keys that use it, which C# allows because constants resolve regardless of
 * textual order.
 */
namespace VsQuest.Constants
{
    /// <summary>
    /// Lang keys emitted by VSQuest systems.
    /// </summary>
    public static class LangKeys
    {
        public const string RuneAbilitySilenced = ModPrefix + "rune-ability-silenced";
        public const string RuneAbilityNoTarget = ModPrefix + "rune-ability-no-target";

        /// <summary>
        /// These two keys carry no prefix and match the lang-key strings that SlingDefaults
        /// repeats.
        /// </summary>
        public const string SlingHeldHelp = "heldhelp-ashsling";
        public const string SlingPiercingDamage = "sling-piercingdamage";

        public const string LootChestNeedsKey = ModPrefix + "lootchest-needs-key";
        public const string LootChestEmpty = ModPrefix + "lootchest-empty";
        public const string LootChestReceived = ModPrefix + "lootchest-received";
        public const string LootChestDropped = ModPrefix + "lootchest-dropped";

        public const string JournalUpdated = ModPrefix + "journal-updated";

        public const string ModPrefix = "brinevan:";

        public static string WithPrefix(string key)
        {
            return ModPrefix + key;
        }
    }
}
