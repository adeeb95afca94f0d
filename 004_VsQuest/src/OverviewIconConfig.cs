using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    /// <summary>
    /// JSON model for the quest overview icon config.
    /// Maps widget IDs to quest icon paths:
    ///   {
    ///     "icons": {
    ///       "my-quest": "mymod:textures/quests/my_quest.png"
    ///     }
    ///   }
    /// </summary>
    public class OverviewIconConfig
    {
        [JsonProperty("icons")]
        public Dictionary<string, string> Icons { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loads config/gui/overview-icons.json from all active domains.
    /// Entries from domains read later override earlier ones.
    ///
    /// Standalone mod usage: add an overview-icons.json to your mod's assets and the
    /// overview panel will pick up icons automatically.
    /// </summary>
    public static class OverviewIconConfigLoader
    {
        private const string ConfigPath = "config/gui/overview-icons.json";

        /// <summary>
        /// Keys are matched ignoring case. A later domain overwrites an earlier entry for the same
        /// widget id.
        /// </summary>
        private static readonly Dictionary<string, string> _paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded = false;

        /// <summary>
        /// Resolves the asset location of a quest's overview icon.
        /// Returns null if no icon is registered for this quest.
        /// </summary>
        public static string GetIconPath(string widgetId)
        {
            if (string.IsNullOrWhiteSpace(widgetId)) return null;
            _paths.TryGetValue(widgetId, out string path);
            return path;
        }

        /// <summary>Loads overview-icons.json from all known domains. Idempotent after first call.</summary>
        public static void Load(ICoreClientAPI capi)
        {
            // The flag is set before loading, so a failed or partial load is not retried until
            // Reset is called.
            if (_loaded) return;
            _loaded = true;
            _paths.Clear();

            // With no asset manager, the loader stays marked as loaded with an empty map.
            if (capi?.Assets == null) return;

            var domains = new List<string>();
            // Mod ids come first, then nested localization domains. This order decides which
            // domain wins a duplicate key.
            foreach (var mod in capi.ModLoader.Mods)
            {
                string domain = mod.Info.ModID;
                if (!string.IsNullOrWhiteSpace(domain) && !domains.Contains(domain)) domains.Add(domain);
            }
            foreach (string domain in LocalizationUtils.GetNestedLocalizationDomains())
            {
                if (!string.IsNullOrWhiteSpace(domain) && !domains.Contains(domain)) domains.Add(domain);
            }

            foreach (string domain in domains)
            {
                if (string.IsNullOrWhiteSpace(domain)) continue;
                try
                {
                    var asset = capi.Assets.TryGet(new AssetLocation(domain, ConfigPath))
                             ?? capi.Assets.TryGet(new AssetLocation(domain, $"assets/{domain}/{ConfigPath}"));
                    if (asset == null) continue;

                    var cfg = asset.ToObject<OverviewIconConfig>();
                    if (cfg?.Icons == null) continue;

                    foreach (var kv in cfg.Icons)
                    {
                        // Entries with a blank key or a blank path are skipped, so they cannot
                        // clear an earlier domain's icon.
                        if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                        _paths[kv.Key] = kv.Value;
                    }
                }
                catch (Exception ex)
                {
                    capi.Logger.Warning("[OverviewIconConfigLoader] Failed to load overview icon config from {0}: {1}", domain, ex.Message);
                }
            }
        }

        /// <summary>Clear the cached icon paths so the config is re-read on next Load().</summary>
        public static void Reset()
        {
            _loaded = false;
            _paths.Clear();
        }
    }
}
