/*
 * Defines one challenge as loaded from JSON, plus a wrapper whose definitions list holds them.
 * Fields the JSON leaves out keep their defaults: failOnPreexistingPotions true,
 * soloDamageSharePercent 100, reputationMultiplier 1 and bonusShards 0.
 */
using ArcanumLib.Assets;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Systems.Interfaces;

namespace VsQuest.Systems.Combat
{
    [Serializable]
    public class ChallengeDefinition
    {
        public string challengeKey;
        public string displayNameKey;
        public string descriptionKey;
        /// <summary>
        /// Alias for challengeKey, so JSON may use either name. Both write the same field, so
        /// whichever is set last wins.
        /// </summary>
        public string type { get => challengeKey; set => challengeKey = value; }
        public int maxArmorTier;
        public float timeLimitMinutes;
        /// <summary>
        /// Alias for timeLimitMinutes in the same way.
        /// </summary>
        public float thresholdMinutes { get => timeLimitMinutes; set => timeLimitMinutes = value; }
        public string abilityCode;
        public string[] potionPatterns;
        public bool failOnPreexistingPotions = true;
        public string[] potionAttributeSuffixes;
        public float maxHpThreshold;
        public float hpThreshold;
        public int maxHits;
        public float soloDamageSharePercent = 100f;
        public float reputationMultiplier = 1.0f;
        public int bonusShards = 0;
    }

    [Serializable]
    public class ChallengeConfigWrapper
    {
        public List<ChallengeDefinition> definitions;
    }
}
