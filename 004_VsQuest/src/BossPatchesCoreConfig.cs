/*
 * Three boss-related flags, each on by default.
 */
using VsQuest;

namespace VsQuest
{
    public class BossPatchesCoreConfig
    {
        public bool BossBloodPriceDamage { get; set; } = true;
        public bool BossBarName { get; set; } = true;
        public bool BossBarLayout { get; set; } = true;
    }
}
