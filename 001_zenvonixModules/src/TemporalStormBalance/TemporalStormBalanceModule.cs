using zenvonix.Core;
using HarmonyLib;
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace zenvonix.Modules.TemporalStormBalance
{
    public class TemporalStormBalanceConfig
    {
        public bool Enabled { get; set; } = true;
        public double FrequencyDays { get; set; } = -1;
        public double FrequencyVariance { get; set; } = 2.5;
        public string Difficulty { get; set; } = "various";
    }

    public class TemporalStormBalanceModule : IModule
    {
        private const string ConfigKey = "TemporalStormBalance";

        private ICoreServerAPI? _sapi;
        private Harmony? _harmony;
        private bool _patchApplied;

        private static readonly System.Reflection.FieldInfo? SystemConfigField =
            AccessTools.Field(typeof(SystemTemporalStability), "config");
        private static System.Reflection.FieldInfo? _configFrequencyField;
        private static System.Reflection.FieldInfo? _configStrengthIncreaseField;
        private static System.Reflection.FieldInfo? _configStrengthIncreaseCapField;

        public string Name => ConfigKey;

        public static TemporalStormBalanceModule? Instance { get; private set; }


        public void Initialize(Harmony harmony, ICoreAPI api)
        {
            _harmony = harmony;

            if (api.Side == EnumAppSide.Server)
            {
                Instance = this;
                _sapi = (ICoreServerAPI)api;
                ApplyPatch();
            }
        }

        public void Dispose(Harmony harmony)
        {
            if (_patchApplied && _harmony != null)
            {
                try
                {
                    var mi = AccessTools.Method(typeof(SystemTemporalStability), "prepareNextStorm");
                    if (mi != null) _harmony.Unpatch(mi, HarmonyPatchType.Prefix, _harmony.Id);
                    if (mi != null) _harmony.Unpatch(mi, HarmonyPatchType.Postfix, _harmony.Id);
                }
                catch { }
                _patchApplied = false;
            }
        }

        private void ApplyPatch()
        {
            if (_patchApplied) return;
            if (_harmony == null) return;

            var mi = AccessTools.Method(typeof(SystemTemporalStability), "prepareNextStorm");
            if (mi == null) return;

            _harmony.Patch(
                mi,
                prefix: new HarmonyMethod(typeof(TemporalStormBalanceModule), nameof(PrepareNextStormPrefix)),
                postfix: new HarmonyMethod(typeof(TemporalStormBalanceModule), nameof(PrepareNextStormPostfix))
            );

            _patchApplied = true;
        }

        private TemporalStormBalanceConfig GetConfig()
        {
            return ZenvoNix.Config?.TemporalStormBalance ?? new TemporalStormBalanceConfig();
        }

        public static void PrepareNextStormPrefix(SystemTemporalStability __instance)
        {
            var module = Instance;
            var config = module?.GetConfig();
            if (config == null || !config.Enabled) return;

            // The private config object is edited in place before the scheduler reads it, so
            // changes affect this and every later schedule.
            var cfg = SystemConfigField?.GetValue(__instance);
            if (cfg == null) return;

            CacheConfigFields(cfg);

            // Neutralize vanilla strength scaling when we are managing strength.
            if (!string.Equals(config.Difficulty, "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                _configStrengthIncreaseField?.SetValue(cfg, 0f);
                _configStrengthIncreaseCapField?.SetValue(cfg, 0f);
            }

            // A value of 0 or less, such as the default -1, leaves the game's own frequency
            // untouched.
            if (config.FrequencyDays > 0)
            {
                // The result is a uniform distribution centred on FrequencyDays with spread
                // FrequencyVariance, for example 10 days ± 2.5.
                var newFreq = NatFloat.create(EnumDistribution.UNIFORM, (float)config.FrequencyDays, (float)config.FrequencyVariance);
                _configFrequencyField?.SetValue(cfg, newFreq);
            }
        }

        public static void PrepareNextStormPostfix(SystemTemporalStability __instance)
        {
            var module = Instance;
            var config = module?.GetConfig();
            if (config == null || !config.Enabled) return;

            var data = __instance.StormData;
            if (data == null) return;

            // Override the randomly selected strength if a specific difficulty is configured
            var rand = module?._sapi?.World?.Rand;
            if (rand == null) return;

            if (!string.Equals(config.Difficulty, "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(config.Difficulty, "light", StringComparison.OrdinalIgnoreCase))
                {
                    data.nextStormStrength = EnumTempStormStrength.Light;
                    data.nextStormStrDouble = 0.0;
                }
                else if (string.Equals(config.Difficulty, "medium", StringComparison.OrdinalIgnoreCase))
                {
                    data.nextStormStrength = EnumTempStormStrength.Medium;
                    data.nextStormStrDouble = 1.0;
                }
                else if (string.Equals(config.Difficulty, "heavy", StringComparison.OrdinalIgnoreCase))
                {
                    data.nextStormStrength = EnumTempStormStrength.Heavy;
                    data.nextStormStrDouble = 2.0;
                }
                else 
                {
                    // Random strength for any other setting
                    var r = rand.NextDouble() * 3;
                    var clampedR = Math.Max(0, Math.Min(Enum.GetValues(typeof(EnumTempStormStrength)).Length - 1, r));
                    data.nextStormStrDouble = clampedR;
                    data.nextStormStrength = (EnumTempStormStrength)Math.Min(Enum.GetValues(typeof(EnumTempStormStrength)).Length - 1, (int)r);
                }
            }
        }

        private static void CacheConfigFields(object config)
        {
            // The lookup runs only once. All three fields are assumed to come from the same config
            // type on later calls.
            if (_configFrequencyField != null) return;
            var t = config.GetType();
            _configFrequencyField = AccessTools.Field(t, "Frequency");
            _configStrengthIncreaseField = AccessTools.Field(t, "StrengthIncrease");
            _configStrengthIncreaseCapField = AccessTools.Field(t, "StrengthIncreaseCap");
        }
    }
}
