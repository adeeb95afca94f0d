using System;
using System.Linq;
using ArcanumLib.Randomization;
using Vintagestory.API.Server;

namespace VsQuest.Systems.ProceduralBounty
{
    /// <summary>
    /// Provides current seasonal/event bounty templates.
    ///
    /// A season is active when one of its configured month names matches the
    /// current Calendar.MonthName. Templates of the active season are picked
    /// by their own weight.
    /// </summary>
    public class SeasonalBountyProvider
    {
        private readonly BountyConfig config;

        public SeasonalBountyProvider(BountyConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Returns the season whose <see cref="BountySeasonalConfig.Months"/>
        /// array contains the current calendar month name (case-insensitive
        /// match), or null if no season matches or the world has
        /// no Calendar yet (e.g. very early startup).
        /// </summary>
        public BountySeasonalConfig GetActiveSeason(ICoreServerAPI sapi)
        {
            if (config?.Seasonal == null || config.Seasonal.Count == 0) return null;
            if (sapi?.World?.Calendar == null) return null;

            // MonthName is an enum, so its ToString gives the enum member name; config month
            // strings must spell those names, differing only in letter case.
            string current = sapi.World.Calendar.MonthName.ToString();

            // Seasons are tried in config order and the first match wins, so when two seasons list
            // the same month the earlier one always shadows the later.
            foreach (var season in config.Seasonal)
            {
                // A season with no Months list is skipped rather than treated as matching every
                // month.
                if (season?.Months == null) continue;
                foreach (var m in season.Months)
                {
                    if (string.Equals(m, current, StringComparison.OrdinalIgnoreCase))
                        return season;
                }
            }
            return null;
        }

        /// <summary>
        /// Picks a template from the active season's pool, weighted by the
        /// template's own weight field (at least 1). Returns null if there is
        /// no active season or the season's pool is empty.
        /// </summary>
        public BountySeasonalTemplate PickTemplate(ICoreServerAPI sapi, Random rng)
        {
            var season = GetActiveSeason(sapi);
            // A null or empty pool yields null, just as having no active season does, so callers
            // cannot tell the two cases apart.
            if (season?.Templates == null || season.Templates.Count == 0) return null;

            // Weighted pick over templates' own Weight (minimum 1).
            return WeightedRandom.PickOrDefault(
                season.Templates,
                t => (float)Math.Max(1, t.Weight),
                rng);
        }
    }
}
