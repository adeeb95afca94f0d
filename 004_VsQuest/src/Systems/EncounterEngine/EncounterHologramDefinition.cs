/*
 * Holds hologram renderer settings as plain fields with no logic: a vertical offset, a range,
 * localization keys for wave and cooldown text, a separator, and dictionaries of colors and status
 * keys that stay null unless configured.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for the encounter hologram renderer.
    /// </summary>
    public class EncounterHologramDefinition
    {
        public float yOffset = 2.5f;

        public int range;

        public string waveFormatKey = "";

        public string cooldownDayKey = "";
        public string cooldownHourKey = "";
        public string cooldownMinuteKey = "";
        public string cooldownSecondKey = "";

        public string separator;

        public Dictionary<string, double[]> colors;

        public Dictionary<string, string> statusKeys;
    }
}
