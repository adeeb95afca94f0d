/*
 * Holds one shiver-related flag, which is on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class EntityShiverStrokePatchesCoreConfig
    {
        public bool EntityShiver_OnGameTick_StrokeFreq { get; set; } = true;
    }
}
