/*
 * Holds the settings common to boss ability stages and the lookup that turns named damage levels
 * into numbers. FromJson reads each stage field with a default, taking damageTier from
 * BossDamageTuning.Tier. BossDamageTuning checks a level name against a table built once from the
 * built-in defaults overlaid by an optional asset, then against the defaults. Overloads that take
 * an entity store it in CurrentEntity before lookup; only the entity seen on the first lookup is
 * used to reach the asset, since the table is cached afterwards.
 */
using System;
using ArcanumLib.Particles;
using ArcanumLib.Common;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // ── DTOs ─────────────────────────────────────────────────────────────
    public class BossAbilityStage
    {
        public float whenHealthRelBelow = 1f;
        public float cooldownSeconds = 0f;
        public float minTargetRange = 0f;
        public float maxTargetRange = 30f;
        public int minTier = 0;
        public float soundVolume = 0.35f;
        public float screenShake = 0f;
        public float screenShakeRange = 30f;
        public string debuffNameKey = "";
        public string hudName = "";
        public bool hideFromHud = false;
        public string hudIcon = "";
        public string hudColor = "";
        public float hudDurationSec = 3f;

        public string particleEffect = "";
        public string particleTarget = "self";
        public float particleRadius = 1f;
        public int particleCount = 12;
        public float particleIntensity = 1f;

        public string sound = null;
        public float soundRange = 24f;
        public int soundStartMs = 0;
        public int damageTier = 0;

        public virtual void FromJson(JsonObject json)
        {
            whenHealthRelBelow = json["whenHealthRelBelow"].AsFloat(1f);
            cooldownSeconds = json["cooldownSeconds"].AsFloat(0f);
            minTargetRange = json["minTargetRange"].AsFloat(0f);
            // Falls back to the "range" key, then to 30: JSON with only range 40 gives 40, with
            // neither gives 30.
            maxTargetRange = json["maxTargetRange"].AsFloat(json["range"].AsFloat(30f));
            minTier = json["minTier"].AsInt(0);
            soundVolume = json["soundVolume"].AsFloat(0.35f);
            // A zero or negative volume is replaced by the default, so JSON cannot mute a stage
            // this way.
            if (soundVolume <= 0f) soundVolume = 0.35f;
            screenShake = json["screenShake"].AsFloat(0f);
            screenShakeRange = json["screenShakeRange"].AsFloat(30f);
            debuffNameKey = json["debuffNameKey"].AsString("");
            hudName = json["hudName"].AsString("");
            hideFromHud = json["hideFromHud"].AsBool(false);
            hudIcon = json["hudIcon"].AsString("");
            hudColor = json["hudColor"].AsString("");
            hudDurationSec = json["hudDurationSec"].AsFloat(3f);

            particleEffect = json["particleEffect"].AsString("");
            particleTarget = json["particleTarget"].AsString("self");
            particleRadius = json["particleRadius"].AsFloat(1f);
            particleCount = json["particleCount"].AsInt(12);
            particleIntensity = json["particleIntensity"].AsFloat(1f);

            // Defaults to null, not an empty string like the other text fields.
            sound = json["sound"].AsString(null);
            soundRange = json["soundRange"].AsFloat(24f);
            soundStartMs = json["soundStartMs"].AsInt(0);
            // An explicit damageTier wins; without it the tier is the highest one among the named
            // levels in this same stage JSON, never below 0.
            damageTier = BossDamageTuning.Tier(json, json["damageTier"], 0);
        }
    }

    /// <summary>
    /// Damage presets can be overridden by packs through melnevio/config/balance/duat-damage-levels.json.
    /// The numbers below are defaults.
    /// </summary>
    public class BossDamageLevel
    {
        public float damage;
        public int tier;
    }

    public class BossDamageTuningConfig
    {
        /// <summary>
        /// Case-insensitive, so "Heavy" and "heavy" name the same level.
        /// </summary>
        public Dictionary<string, BossDamageLevel> levels = new Dictionary<string, BossDamageLevel>(StringComparer.OrdinalIgnoreCase);
    }

    public static class BossDamageTuning
    {
        /// <summary>
        /// Packs override levels by supplying this asset in the melnevio domain.
        /// </summary>
        private static readonly AssetLocation ConfigLocation =
            new AssetLocation("melnevio", "config/balance/duat-damage-levels.json");

        /// <summary>
        /// Built-in levels; GetConfig copies this table, so overrides never change it.
        /// </summary>
        private static readonly Dictionary<string, BossDamageLevel> DefaultLevels =
            new Dictionary<string, BossDamageLevel>(StringComparer.OrdinalIgnoreCase)
            {
                ["weak"] = new BossDamageLevel { damage=5f, tier=0 },
                ["standard"] = new BossDamageLevel { damage=9f, tier=1 },
                ["heavy"] = new BossDamageLevel { damage=14f, tier=2 },
                ["devastating"] = new BossDamageLevel { damage=20f, tier=3 },
                ["dot"] = new BossDamageLevel { damage=3f, tier=0 },
                ["dotWeak"] = new BossDamageLevel { damage=1f, tier=0 },
                ["dotLow"] = new BossDamageLevel { damage=2f, tier=0 },
                ["dotTick"] = new BossDamageLevel { damage=3f, tier=0 },
                ["dotSecond"] = new BossDamageLevel { damage=5f, tier=0 },
                ["dotPerSecond"] = new BossDamageLevel { damage=5f, tier=0 },
            };

        /// <summary>
        /// Stage keys that Tier scans for level names when no numeric damageTier is given.
        /// </summary>
        private static readonly string[] LevelKeys =
        {
            "damageLevel", "attackDamageLevel", "baseDamageLevel", "blastDamageLevel",
            "breakDamageLevel", "collapseDamageLevel", "damageBonusLevel", "damagePerSecondLevel",
            "damagePerTickLevel", "dotDamageLevel", "executeDamageLevel", "exitSlamDamageLevel",
            "explosionDamageLevel", "guiltyDamageLevel", "impactDamageLevel", "interruptDamageLevel",
            "pounceDamageLevel", "slashDamageLevel", "spikeDamageLevel", "throwDamageLevel",
            "dpsLevel", "dpsInZoneLevel", "dotDpsLevel", "emberDpsLevel", "burnDpsLevel",
            "trailDpsLevel", "boundaryDpsLevel"
        };

        /// <summary>
        /// Static and shared by all callers; the entity overloads set it and nothing clears it, and
        /// TryLevel passes it to GetConfig.
        /// </summary>
        internal static Entity CurrentEntity
        {
            get;
            set;
        }

        /// <summary>
        /// A known level name beats the number: "heavy" returns 14 with the default table even if a
        /// numeric value is present; with neither, the fallback is returned.
        /// </summary>
        public static float Float(JsonObject levelValue, JsonObject numericValue, float fallback)
        {
            if (TryLevel(levelValue?.AsString(null), out var level)) return level.damage;
            return numericValue?.AsFloat(fallback) ?? fallback;
        }

        /// <summary>
        /// Reads the level name from stage[levelKey] and returns its tier, not its damage.
        /// </summary>
        public static int Int(JsonObject stage, string levelKey, JsonObject numericValue, int fallback)
        {
            if (TryLevel(stage?[levelKey]?.AsString(null), out var level)) return level.tier;
            return numericValue?.AsInt(fallback) ?? fallback;
        }

        /// <summary>
        /// Example: no damageTier, damageLevel "standard" and dotDamageLevel "heavy" start at 0,
        /// rise to 1, then to 2. Unknown names are skipped and a lower tier never lowers the
        /// result.
        /// </summary>
        public static int Tier(JsonObject stage, JsonObject numericValue, int fallback)
        {
            if (numericValue?.Exists == true) return numericValue.AsInt(fallback);
            var tier = fallback;
            for (int i = 0; i < LevelKeys.Length; i++)
            {
                if (TryLevel(stage?[LevelKeys[i]]?.AsString(null), out var level) && level.tier > tier) tier = level.tier;
            }
            return tier;
        }

        public static float Float(Entity entity, JsonObject levelValue, JsonObject numericValue, float fallback)
        {
            CurrentEntity = entity;
            return Float(levelValue, numericValue, fallback);
        }

        public static int Int(Entity entity, JsonObject stage, string levelKey, JsonObject numericValue, int fallback)
        {
            CurrentEntity = entity;
            return Int(stage, levelKey, numericValue, fallback);
        }

        /// <summary>
        /// Blank or null names return false before the config is touched; the defaults are checked
        /// only when the cached table lacks the name.
        /// </summary>
        private static bool TryLevel(string levelName, out BossDamageLevel level)
        {
            level = null;
            if (string.IsNullOrWhiteSpace(levelName)) return false;
            var config = GetConfig(CurrentEntity);
            if (config.levels != null && config.levels.TryGetValue(levelName, out level)) return true;
            return DefaultLevels.TryGetValue(levelName, out level);
        }

        /// <summary>
        /// Built on the first lookup and reused for the rest of the process.
        /// </summary>
        private static BossDamageTuningConfig config;
        private static bool configLoaded;

        private static BossDamageTuningConfig GetConfig(Entity entity)
        {
            if (configLoaded) return config;
            // Set before loading, so a failed or entity-less first load is never retried and the
            // defaults copy stays in use.
            configLoaded = true;

            // Starting from a copy of the defaults lets the asset override single keys; names it
            // leaves out keep their default values.
            config = new BossDamageTuningConfig
            {
                levels = new Dictionary<string, BossDamageLevel>(DefaultLevels, StringComparer.OrdinalIgnoreCase)
            };

            // Config is read through the mod asset manager so packs can override it.
            try
            {
                // With no entity or API the asset is null and only the defaults copy is used.
                var asset = entity?.Api?.Assets?.TryGet(ConfigLocation);
                var loaded = asset?.ToObject<BossDamageTuningConfig>();
                if (loaded?.levels != null)
                {
                    // Overlays per key: an asset entry "heavy" with damage 18 replaces just that
                    // level.
                    foreach (var pair in loaded.levels) config.levels[pair.Key] = pair.Value;
                }
            }
            catch (Exception ex)
            {
                // On failure the table keeps the defaults plus any entries merged before the
                // exception.
                QuestLog.Warning("system/errors", "[BossDamageTuning] Failed to load {0}: {1}", ConfigLocation, ex);
            }
            return config;
        }
    }
}
