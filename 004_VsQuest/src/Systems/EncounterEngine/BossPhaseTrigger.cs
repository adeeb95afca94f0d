using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Defines a phase transition for a boss mob.
    /// </summary>
    public class BossPhaseTrigger
    {
        /// <summary>
        /// Meaning of healthPercent and action is left to code that reads triggers.
        /// </summary>
        public float healthPercent;
        public string action;
        public List<WaveMobEntry> adds;
    }
}
