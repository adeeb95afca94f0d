/*
 * Tuning values for action items: scan and enforce intervals, a per-tick slot cap, and string keys
 * for a sound and a stat.
 */
using VsQuest;

namespace VsQuest
{
    public class ActionItemsCoreConfig
    {
        /// <summary>
        /// This is a cap on how many slots one tick may handle, not an interval.
        /// </summary>
        public int   HotbarEnforcerMaxSlotsPerTick { get; set; } = 64;
        public int   InventoryScanIntervalMs       { get; set; } = 1000;
        public int   HotbarEnforceIntervalMs       { get; set; } = 500;
        public string CastCompleteSound { get; set; } = "";
        public string CastSpeedStatKey { get; set; } = "brinevan:actionitemcast";
    }
}
