/*
 * Recomputes a player's breathing MaxOxygen as a remembered base plus two tracked bonus sources,
 * storing each bonus and the base in watched attributes so a repeated call replaces that source's
 * bonus instead of adding to it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;
using System;

namespace VsQuest
{
    /// <summary>
    /// Additive MaxOxygen bonuses from accessories, runes, etc. Stacks with any vanilla/other additive modifiers
    /// inside <see cref="EntityBehaviorBreathe"/> by moving the baseline so the final total matches our bonus set.
    /// </summary>
    internal static class MaxOxygenUtil
    {
        private const string BaseKey = "brinevan:maxoxygen:base";
        public const string AccessoriesSourceKey = "brinevan:attr:maxoxygenbonusapplied";
        public const string RunesSourceKey = "vsquest:runes:maxoxygenapplied";

        public static void ApplyBonus(EntityPlayer player, string sourceKey, float bonus)
        {
            EntityBehaviorBreathe bh = player?.GetBehavior<EntityBehaviorBreathe>();
            var wa = player?.WatchedAttributes;
            if (bh == null || wa == null) return;

            float baseMax = wa.GetFloat(BaseKey, float.NaN);
            // A missing or sub-1 base is recovered by subtracting both stored bonuses from the
            // current maximum, e.g. MaxOxygen 1500 with accessories 200 and runes 100 gives base
            // 1200.
            if (float.IsNaN(baseMax) || baseMax < 1f)
            {
                baseMax = bh.MaxOxygen - wa.GetFloat(AccessoriesSourceKey, 0f) - wa.GetFloat(RunesSourceKey, 0f);
                if (baseMax < 1f) baseMax = 1f;
            }

            // A near-zero bonus drops the source key entirely, so that source adds nothing to the
            // merged total.
            if (Math.Abs(bonus) < 0.0001f) wa.RemoveAttribute(sourceKey);
            else wa.SetFloat(sourceKey, bonus);

            float merged = baseMax + wa.GetFloat(AccessoriesSourceKey, 0f) + wa.GetFloat(RunesSourceKey, 0f);

            float cap = Math.Max(1f, merged);
            bh.MaxOxygen = cap;
            // Current oxygen is clamped so it never exceeds a lowered maximum.
            if (bh.Oxygen > cap)
            {
                bh.Oxygen = cap;
            }

            wa.SetFloat(BaseKey, baseMax);

            wa.MarkPathDirty(BaseKey);
            wa.MarkPathDirty(sourceKey);
        }
    }
}
