/*
 * Sets how much of a rune currency a boss gives, with optional amounts for each tier.
 */
using System.Collections.Generic;
using VsQuest;

namespace VsQuest
{
    public class BossCurrencyOverride
    {
        public string runeId { get; set; }
        public int    amount { get; set; }
        public Dictionary<int, int> tierAmounts { get; set; } = new Dictionary<int, int>();
        public bool   fallback { get; set; } = true;

        /// <summary>
        /// Uses the tier entry only when the tier is positive, the map is present and the stored
        /// value is above zero; otherwise it returns amount. With amount 3 and tierAmounts {2:5},
        /// tiers 2 → 5, 1 → 3 and 0 → 3, and an entry {2:0} also gives 3.
        /// </summary>
        public int GetAmount(int tier)
        {
            if (tier > 0 && tierAmounts != null && tierAmounts.TryGetValue(tier, out int v) && v > 0)
                return v;
            return amount;
        }
    }
}
