/*
 * Reads the welcome HUD settings from a mod asset and returns a usable config in every case. A
 * fresh default instance is returned when the asset is missing, when it deserializes to null, or
 * when anything throws.
 */
using System;
using System.Text;
using System.Text.Json;
using Vintagestory.API.Common;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Loads WelcomeHudConfig from {assets}/zenvonix/config/welcomehud.json.
    /// Falls back to the defaults on any error (missing file, null asset, parse error).
    /// </summary>
    public static class WelcomeHudConfigLoader
    {
        private const string AssetPath = "zenvonix:config/welcomehud.json";

        public static WelcomeHudConfig Load(ICoreAPI api)
        {
            // Built up front so that every failure path returns the same defaults.
            WelcomeHudConfig cfg = new WelcomeHudConfig();
            try
            {
                IAsset asset = api.Assets.TryGet(new AssetLocation(AssetPath), true);
                if (asset == null)
                {
                    api.Logger.Notification("[WelcomeHud] Config asset not found at {0}, using defaults", AssetPath);
                    return cfg;
                }

                string json = Encoding.UTF8.GetString(asset.Data);
                // Property names match regardless of case, and comments in the JSON are skipped.
                // Fields absent from the JSON keep the property initializer defaults of the parsed
                // instance.
                WelcomeHudConfig parsed = JsonSerializer.Deserialize<WelcomeHudConfig>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                });
                // A JSON literal null produces a null result here.
                if (parsed == null)
                {
                    api.Logger.Warning("[WelcomeHud] Config asset deserialized to null, using defaults");
                    return cfg;
                }

                api.Logger.Notification("[WelcomeHud] Loaded config from {0}", AssetPath);
                return parsed;
            }
            catch (Exception ex)
            {
                api.Logger.Error("[WelcomeHud] Failed to load config from {0}: {1}", AssetPath, ex);
                return cfg;
            }
        }
    }
}
