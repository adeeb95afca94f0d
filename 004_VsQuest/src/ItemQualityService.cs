using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// The item quality tiers of every mod's "config/itemquality.json" ({ "qualities": [ ... ] }):
    /// the effect multiplier of each tier, the qualities by id and the trial quality ids in tier order.
    /// </summary>
    public static class ItemQualityService
    {
        public const int MinTier = 1;
        public const int MaxTier = 5;
        public const int DefaultTier = 1;

        public static Dictionary<int, float> QualityMultipliers { get; private set; } = new Dictionary<int, float>();
        public static Dictionary<string, ItemQuality> StaticQualityRegistry { get; private set; } = new Dictionary<string, ItemQuality>(StringComparer.OrdinalIgnoreCase);
        public static string[] TrialQualityIds { get; private set; } = new string[0];

        public static void Load(ICoreAPI api)
        {
            var registry = new Dictionary<string, ItemQuality>(StringComparer.OrdinalIgnoreCase);
            foreach (var asset in api.Assets.GetMany("config/itemquality.json").Where(a => a.Location.Path == "config/itemquality.json"))
            {
                try
                {
                    var qualities = JObject.Parse(asset.ToText())["qualities"]?.ToObject<List<ItemQuality>>() ?? new List<ItemQuality>();
                    foreach (var quality in qualities)
                    {
                        if (quality == null || string.IsNullOrWhiteSpace(quality.id)) continue;
                        registry[quality.id] = quality;
                    }
                }
                catch (Exception ex)
                {
                    api.Logger.Error("[vsquest] Could not read {0}: {1}", asset.Location, ex.Message);
                }
            }
            var ordered = registry.Values.Where(q => q.tier >= MinTier && q.tier <= MaxTier).OrderBy(q => q.tier).ToList();
            var multipliers = new Dictionary<int, float>();
            foreach (var quality in ordered) multipliers[quality.tier] = quality.multiplier;
            StaticQualityRegistry = registry;
            QualityMultipliers = multipliers;
            TrialQualityIds = ordered.Select(q => q.id).ToArray();
        }
    }
}
