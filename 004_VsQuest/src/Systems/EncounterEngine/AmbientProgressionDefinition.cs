/*
 * Holds progression and challenge settings loaded from data and exposes them through two
 * interfaces. Most of the explicit interface members simply return the matching field. Currency
 * and reputation keys, the progressive-step values and the pity-counter thresholds come from data.
 * The legacy reputation key and both per-variant reward amounts are fixed constants: an empty
 * string and 0. The four per-tier chance arrays supply base chances by case tier.
 */
using VsQuest.Systems.Combat;
using VsQuest.Systems.EncounterEngine.Combat;

namespace VsQuest.Systems.EncounterEngine
{
    public class AmbientProgressionDefinition : IEncounterProgressionConfig, IChallengeConfigProvider
    {
        public string currencyKey = "";
        public string reputationKey = "";
        public string npcReputationKey = "";
        public string pityDefinitionPrefix = "";
        public string progressiveDefinitionId = "";
        public int progressiveMaxSteps = 10;
        public float progressiveStepPercent = 0.05f;
        /// <summary>
        /// The value is stored as an int but exposed to IEncounterProgressionConfig as a float
        /// through an implicit conversion.
        /// </summary>
        public int progressiveShardBonusPerStep = 5;

        // IEncounterProgressionConfig implementations
        string IEncounterProgressionConfig.ReputationKey => reputationKey;
        string IEncounterProgressionConfig.CurrencyKey => currencyKey;
        string IEncounterProgressionConfig.NpcReputationKey => npcReputationKey;
        string IEncounterProgressionConfig.ProgressiveDefinitionId => progressiveDefinitionId;
        int IEncounterProgressionConfig.ProgressiveMaxSteps => progressiveMaxSteps;
        float IEncounterProgressionConfig.ProgressiveStepPercent => progressiveStepPercent;
        float IEncounterProgressionConfig.ProgressiveShardBonusPerStep => progressiveShardBonusPerStep;

        // Pity counter config
        public int pityRadiantOpens = 8;
        public int pityAbyssalOpens = 25;
        public string pityRadiantDisplayNameKey = "";
        public string pityAbyssalDisplayNameKey = "";

        int IEncounterProgressionConfig.PityRadiantOpens => pityRadiantOpens;
        int IEncounterProgressionConfig.PityAbyssalOpens => pityAbyssalOpens;
        string IEncounterProgressionConfig.PityDefinitionPrefix => pityDefinitionPrefix;
        string IEncounterProgressionConfig.PityRadiantDisplayNameKey => pityRadiantDisplayNameKey;
        string IEncounterProgressionConfig.PityAbyssalDisplayNameKey => pityAbyssalDisplayNameKey;
        string IEncounterProgressionConfig.LegacyReputationKey => "";

        /// <summary>
        /// Both reward amounts are fixed at 0 for every variant, whatever the data contains.
        /// </summary>
        int IEncounterProgressionConfig.GetBaseReward(int variant) => 0; // Rewards via loot table
        int IEncounterProgressionConfig.GetChallengeReward(int variant) => 0; // Rewards via loot table

        /// <summary>
        /// Each default array has four entries summing to 100. For example, 50+30+15+5 and
        /// 20+35+30+15 both give 100.
        /// </summary>
        public float[] tier1Chances = new[] { 50f, 30f, 15f, 5f };
        public float[] tier2Chances = new[] { 42f, 35f, 18f, 5f };
        public float[] tier3Chances = new[] { 33f, 40f, 20f, 7f };
        public float[] tier4Chances = new[] { 20f, 35f, 30f, 15f };

        /// <summary>
        /// These arrays default to empty rather than null, so the interface accessors never return
        /// null unless the data sets them to null.
        /// </summary>
        public string[] potionItemCodePatterns = new string[0];
        public string[] potionAttributeSuffixes = new string[0];
        public bool nopotionsFailOnPreexisting = true;

        /// <summary>
        /// Tiers outside 1–4 fall back to tier 1. For example, caseTier 7 returns {50, 30, 15, 5}.
        /// The field array itself is returned, so a caller that writes into it changes the
        /// configuration.
        /// </summary>
        public float[] GetBaseChances(int caseTier)
        {
            return caseTier switch
            {
                1 => tier1Chances,
                2 => tier2Chances,
                3 => tier3Chances,
                4 => tier4Chances,
                _ => tier1Chances,
            };
        }

        string[] IChallengeConfigProvider.PotionItemCodePatterns => potionItemCodePatterns;
        string[] IChallengeConfigProvider.PotionAttributeSuffixes => potionAttributeSuffixes;
        bool IChallengeConfigProvider.NopotionsFailOnPreexisting => nopotionsFailOnPreexisting;
    }
}
