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
    public class ItemQualityService
    {
        public const int MinTier = 1;
        public const int MaxTier = 5;
        public const int DefaultTier = 1;

        public static Dictionary<int, float> QualityMultipliers { get; private set; } = new Dictionary<int, float>();
        public static Dictionary<string, ItemQuality> StaticQualityRegistry { get; private set; } = new Dictionary<string, ItemQuality>(StringComparer.OrdinalIgnoreCase);
        public static string[] TrialQualityIds { get; private set; } = new string[0];

        /// <summary>The tier (1-based) of the quality ids (the configured trial ids when none are given), or null.</summary>
        private static ItemQuality QualityOfTier(int tier, string[] qualityIds = null)
        {
            var ids = qualityIds != null && qualityIds.Length > 0 ? qualityIds : TrialQualityIds;
            if (tier < 1 || tier > ids.Length) return null;
            return StaticQualityRegistry.TryGetValue(ids[tier - 1], out var q) ? q : new ItemQuality { id = ids[tier - 1], tier = tier };
        }

        /// <summary>Writes the quality onto the stack: id, tier, name, colour and a rolled bonus up to its maximum.</summary>
        private static bool Apply(ItemStack stack, ItemQuality quality, int tier, Random rand = null)
        {
            if (stack?.Attributes == null || quality == null) return false;
            var attrs = stack.Attributes;
            attrs.SetString("brinevan:qualityId", quality.id);
            attrs.SetInt(CyterexAttributes.QualityTier, Math.Clamp(tier, MinTier, MaxTier));
            attrs.SetString("brinevan:qualityName", LocalizationUtils.GetSafe("brinevan:quality-" + quality.id));
            if (!string.IsNullOrWhiteSpace(quality.color)) attrs.SetString("brinevan:qualityColor", quality.color);
            if (quality.maxBonusPercent > 0)
                attrs.SetFloat(ItemAttributeUtils.QualityBonusPercentKey, (float)((rand ?? Random.Shared).NextDouble() * quality.maxBonusPercent));
            return true;
        }

        public bool TryApplyFixedQuality(ItemStack stack, ActionItem entry, int tier)
            => Apply(stack, QualityOfTier(tier), tier);

        /// <summary>Rolls a tier by the qualities' weights and applies it.</summary>
        public bool TryApplyQuality(ItemStack stack, ActionItem entry, IPlayer player)
        {
            var qualities = TrialQualityIds.Select((id, i) => QualityOfTier(i + 1)).ToList();
            var picked = ArcanumLib.Randomization.WeightedRandom.PickOrDefault(qualities, q => (double)q.weight, Random.Shared);
            return picked != null && Apply(stack, picked, qualities.IndexOf(picked) + 1);
        }

        /// <summary>
        /// Rolls a tier by the given weights (one per quality id); a guaranteed tier above the roll
        /// replaces it. The tier applied comes out in <paramref name="tier"/> (0 if none).
        /// </summary>
        public bool TryApplyQualityWithWeights(ItemStack stack, ActionItem entry, float[] weights, Random rand, int guaranteeQuality, string[] qualityIds, out int tier)
        {
            tier = 0;
            if (weights == null || weights.Length == 0) return false;
            rand ??= Random.Shared;
            var tiers = Enumerable.Range(1, weights.Length).ToList();
            tier = ArcanumLib.Randomization.WeightedRandom.PickOrDefault(tiers, t => (double)weights[t - 1], rand);
            if (guaranteeQuality > tier) tier = guaranteeQuality;
            return Apply(stack, QualityOfTier(tier, qualityIds), tier, rand);
        }

        public static void Load(ICoreAPI api)
        {
            var registry = ItemSystem.LoadConfigList<ItemQuality>(api, "itemquality", "qualities", quality => quality.id);
            var ordered = registry.Values.Where(q => q.tier >= MinTier && q.tier <= MaxTier).OrderBy(q => q.tier).ToList();
            var multipliers = new Dictionary<int, float>();
            foreach (var quality in ordered) multipliers[quality.tier] = quality.multiplier;
            StaticQualityRegistry = registry;
            QualityMultipliers = multipliers;
            TrialQualityIds = ordered.Select(q => q.id).ToArray();
        }
    }
}
