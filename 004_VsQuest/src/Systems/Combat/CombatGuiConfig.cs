/*
 * Holds combat GUI text keys, fallbacks, formats and sound names deserialized from a config/gui
 * asset whose path contains "combat". CombatClientSystem hands the whole object to DeathRecapGui.
 * Every string defaults to empty except bossTitleSuffix.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using VsQuest;

namespace VsQuest.Systems.Combat {
    [Serializable]
    public class CombatGuiConfig {
        public string deathRecapTitle = "";
        public string challengePassed = "";
        public string challengeFailed = "";
        public string challengeActive = "";
        public string challengePending = "";
        public string bossTitlePrefix = "";
        /// <summary>
        /// The only field with a non-empty default, so its value applies even when the JSON omits
        /// it.
        /// </summary>
        public string bossTitleSuffix = "-title";
        public string challengeNamePrefix = "";
        public string challengePassedFallback = "";
        public string challengeFailedFallback = "";
        public string challengeActiveFallback = "";
        public string challengePendingFallback = "";
        public string timerLabel = "";
        public string timerLabelFallback = "";
        public string timerLabelSoftResetFallback = "";
        public string timeFormat = "";
        public string damageFormat = "";
        public string deathRecapTierLabel = "";
        public string deathRecapTierLabelFallback = "";
        public string deathRecapSummaryLabel = "";
        public string deathRecapSummaryFallback = "";
        public string deathRecapTimeLabel = "";
        public string deathRecapTimeFallback = "";
        public string deathRecapDamageDealtLabel = "";
        public string deathRecapDamageDealtFallback = "";
        public string deathRecapDamageTakenLabel = "";
        public string deathRecapDamageTakenFallback = "";
        public string deathRecapMinLabel = "";
        public string deathRecapMinFallback = "";
        public string deathRecapSecLabel = "";
        public string deathRecapSecFallback = "";
        public string deathRecapChallengesLabel = "";
        public string deathRecapChallengesFallback = "";
        public string deathRecapAllPassedLabel = "";
        /// <summary>
        /// Copied into StatusEffectHud.LocalizationPrefix only when non-blank.
        /// </summary>
        public string debuffNamePrefix = "";
        /// <summary>
        /// Copied into ChallengeEngine.ChallengeFailedSound only when non-blank, so leaving it
        /// empty keeps that sound.
        /// </summary>
        public string challengeFailedSound = "";
        /// <summary>
        /// Copied into BossDefeatedOverlayGui.BossDefeatedSound under the same non-blank rule.
        /// </summary>
        public string bossDefeatedSound = "";
    }
}
