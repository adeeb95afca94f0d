/*
 * Holds one encounter's backfill settings, with defaults for the flag, the two multipliers and the
 * bone item code.
 */
namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Optional per-encounter block that enables the one-time reward backfill.
    /// </summary>
    public class EncounterBackfillConfig
    {
        public bool enabled = true;
        public string playerBackfilledAttributeKey;
        public string notifyKey;
        public float runeCurrencyMult = 1f;
        public float lootMult = 1f;
        public string boneItemCode = "game:bone";

        /// <summary>
        /// True only when the block is enabled and the flag key, notify key and bone code are all
        /// non-blank. The multipliers are not checked.
        /// </summary>
        public bool IsValidForGrant()
        {
            return enabled
                && !string.IsNullOrWhiteSpace(playerBackfilledAttributeKey)
                && !string.IsNullOrWhiteSpace(notifyKey)
                && !string.IsNullOrWhiteSpace(boneItemCode);
        }
    }
}
