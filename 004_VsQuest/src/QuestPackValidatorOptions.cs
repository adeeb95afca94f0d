/*
 * Holds quest pack validation settings: known ids, spawn modes and objective types, and whether
 * localization is checked.
 */
using System;
using System.Collections.Generic;

namespace VsQuest
{
    public sealed class QuestPackValidatorOptions
    {
        public ISet<string> ActionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ISet<string> ActionObjectiveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Defaults to two modes; like every set here, it matches names ignoring case.
        /// </summary>
        public ISet<string> SpawnModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "proximity", "summon" };
        public ISet<string> CustomObjectiveTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool CheckLocalization = true;
        public string[] Locales = { "en" };
    }
}
