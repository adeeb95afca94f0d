/*
 * Adds encounter-specific display options to ArcanumLib's HudElementDefinition and binds them into
 * a HudDefinition typed for this element. Both classes carry data only.
 */
using System.Collections.Generic;
using ArcanumLib.Gui.Hud;
using Vintagestory.API.Client;
using VsQuest;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// HUD element definition for encounter countdown display.
    /// </summary>
    public class EncounterHudElement : HudElementDefinition
    {
        public bool showOnlyDuringBossWave;
        public bool italic = true;
        public bool countdown;
        public bool showElapsed;
        public string elapsedTextKey;
        public string elapsedFormat;
        public bool showStatus = true;
        public bool showProgress = true;
        public bool showLimit;
        public string softResetKey;
        public string softResetFallback;
        public bool showTimer;
        public bool showAbilityCode = true;
        /// <summary>
        /// Status text comes as a key map with a separate fallback map. Neither dictionary is
        /// initialized, so both are null unless configured.
        /// </summary>
        public Dictionary<string, string> statusKeys;
        public Dictionary<string, string> statusFallbacks;
    }

    public class EncounterHudDefinition : HudDefinition<EncounterHudElement>
    {
    }
}
