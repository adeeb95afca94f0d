/*
 * Plain settings object for runes, with every property preset to a default: equip and combat
 * cooldowns in seconds, the currency a boss kill yields with per-boss targets and overrides,
 * playtime unlock thresholds in hours, and parameter caps.
 */
using System.Collections.Generic;

namespace VsQuest
{
    public class RunesConfig
    {
        public int EquipCooldownSeconds { get; set; } = 30;
        public int BossKillCurrency { get; set; } = 5;
        /// <summary>
        /// The dictionaries start empty rather than null, so a lookup needs no null check.
        /// </summary>
        public Dictionary<string, string> BossCurrencyTargets { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, BossCurrencyOverride> BossCurrencyOverrides { get; set; } = new Dictionary<string, BossCurrencyOverride>();
        public bool EnablePlaytimeUnlock { get; set; } = false;
        public float CoreUnlockHours { get; set; } = 0;
        /// <summary>
        /// By default the shard thresholds rise from 2 to 20 hours, and the core's threshold is 0.
        /// </summary>
        public float Shard1UnlockHours { get; set; } = 2;
        public float Shard2UnlockHours { get; set; } = 5;
        public float Shard3UnlockHours { get; set; } = 10;
        public float Shard4UnlockHours { get; set; } = 15;
        public float Shard5UnlockHours { get; set; } = 20;
        public bool RequireOutOfCombat { get; set; } = true;
        public int CombatCooldownSeconds { get; set; } = 10;
        public string AbilityNamePrefix { get; set; } = "";
        public string FailSound { get; set; } = "";
        public Dictionary<string, float> ParamCaps { get; set; } = new Dictionary<string, float>();
    }
}
