/*
 * Loads encounter FX styles from the config/encounters/fxstyles assets on both server and client
 * and serves them by styleId, without regard to case. Each load clears the cache first, so every
 * start rebuilds it; lookups return null for blank or unknown ids.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Assets;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;

namespace VsQuest.Systems.EncounterEngine
{
    public class EncounterFxStyleSystem : ModSystem
    {
        private const string AssetPath = "config/encounters/fxstyles";

        private readonly Dictionary<string, EncounterFxStyle> _styles = new Dictionary<string, EncounterFxStyle>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order 0.15 places this system early in startup, before systems with higher order values.
        /// </summary>
        public override double ExecuteOrder() => 0.15;

        public override void StartServerSide(ICoreServerAPI api)
        {
            LoadStyles(api);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            LoadStyles(api);
        }

        private void LoadStyles(ICoreAPI api)
        {
            _styles.Clear();
            try
            {
                // Assets are keyed by their styleId, and those with a blank id are filtered out. A
                // duplicate id is settled by the override merge strategy.
                var registry = new ModAssetRegistry<string, EncounterFxStyle>(
                    api,
                    AssetPath,
                    asset => asset.Value?.styleId,
                    MergeStrategy.Override,
                    StringComparer.OrdinalIgnoreCase,
                    null,
                    asset => !string.IsNullOrWhiteSpace(asset.Value?.styleId),
                    null,
                    null,
                    null,
                    true);

                foreach (var kvp in registry.Values)
                {
                    // Null styles are skipped, so GetStyle never hands back a stored null.
                    if (kvp.Value == null) continue;
                    _styles[kvp.Key] = kvp.Value;
                    QuestLog.Info("encounter/combat", "[EncounterFxStyleSystem] Loaded FX style '{0}' from '{1}'.",
                        kvp.Key, registry.GetLocation(kvp.Key));
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged, and the cache keeps whatever styles were copied before
                // the exception, possibly none.
                QuestLog.Error("encounter/combat", "[EncounterFxStyleSystem] Failed to load FX styles from '{0}': {1}",
                    AssetPath, ex);
            }
        }

        public EncounterFxStyle GetStyle(string styleId)
        {
            if (string.IsNullOrWhiteSpace(styleId)) return null;
            _styles.TryGetValue(styleId, out var style);
            return style;
        }

        public IEnumerable<string> GetStyleIds() => _styles.Keys;
    }
}
