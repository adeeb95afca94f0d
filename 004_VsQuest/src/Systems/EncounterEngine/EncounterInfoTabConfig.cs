using System;
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Configuration for the encounter info tab.
    /// </summary>
    [Serializable]
    public class EncounterInfoTabConfig
    {
        /// <summary>
        /// All three lists stay null unless the config supplies them. The keys and colors lists are
        /// separate, so nothing here keeps their lengths in step.
        /// </summary>
        public List<string> linkedEncounters;

        public List<string> howItWorksKeys;

        public List<string> howItWorksColors;
    }
}
