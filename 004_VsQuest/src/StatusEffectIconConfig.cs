using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest;

/// <summary>
/// Maps boss ability codes to skinnable status icon asset paths.
/// Loaded on the client from <c>config/bossdebufficons.json</c> in every loaded mod domain,
/// so modpacks can re-point any ability code without rebuilding the code.
/// </summary>
public static class StatusEffectIconConfig
{
    private const string ConfigPath = "config/bossdebufficons.json";
    private static readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    public static void Load(ICoreClientAPI capi, ILogger logger)
    {
        _map.Clear();
        if (capi?.Assets is null) return;

        var domains = new List<string>();
        foreach (var mod in capi.ModLoader.Mods)
        {
            // Each ModID is added once; a duplicate domain would load its file twice.
            if (string.IsNullOrWhiteSpace(mod.Info.ModID) || domains.Contains(mod.Info.ModID))
                continue;
            domains.Add(mod.Info.ModID);
        }

        foreach (string nested in LocalizationUtils.GetNestedLocalizationDomains())
        {
            if (string.IsNullOrWhiteSpace(nested) || domains.Contains(nested))
                continue;
            domains.Add(nested);
        }

        foreach (string domain in domains)
        {
            try
            {
                // Falls back to an assets-prefixed path inside the same domain when the usual
                // config path is missing.
                var asset = capi.Assets.TryGet(new AssetLocation(domain, ConfigPath), loadAsset: true)
                    ?? capi.Assets.TryGet(new AssetLocation(domain, $"assets/{domain}/config/bossdebufficons.json"), loadAsset: true);
                if (asset is null) continue;
                
                var raw = asset.ToObject<Dictionary<string, string>>();
                if (raw is null) continue;
                
                // Domains are read in order and later keys overwrite earlier ones, so the last
                // domain that maps an ability code wins.
                foreach (var kv in raw)
                {
                    if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                    _map[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                logger.Warning("[StatusEffectIconConfig] failed to load icons from {0}: {1}", domain, ex);
            }
        }
    }

    /// <summary>Resolve an icon path for an ability code, or null if no mapping exists.</summary>
    public static string GetIconAsset(string abilityCode)
    {
        if (string.IsNullOrWhiteSpace(abilityCode)) return null;
        _map.TryGetValue(abilityCode, out string v);
        return v;
    }

    /// <summary>True when an icon mapping exists for this ability code.</summary>
    public static bool HasIcon(string abilityCode)
        => !string.IsNullOrWhiteSpace(GetIconAsset(abilityCode));
}
