/*
 * Holds the data read for kill drops: a file is a list of rules, and each rule names matching and
 * excluded entity codes, a chance, an item list, a quantity range and an event id.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.KillDrops
{
    public class KillDropRule
    {
        public string id { get; set; }
        public List<string> entityCodes { get; set; } = new List<string>();
        public List<string> excludeCodes { get; set; } = new List<string>();
        public double chance { get; set; } = 0.1;
        public List<string> items { get; set; } = new List<string>();
        public int minQuantity { get; set; } = 1;
        public int maxQuantity { get; set; } = 1;
        public string eventId { get; set; }
    }

    public class KillDropFile
    {
        public List<KillDropRule> rules { get; set; } = new List<KillDropRule>();
    }
}
