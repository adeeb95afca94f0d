/*
 * Adds custom entries from a shortcode JSON asset to the EmojiMe mod's internal registry, working
 * entirely through reflection. TryInitialize checks that the emojime mod is loaded and schedules
 * RegisterCustomSymbols to run 2000 ms later; any exception from that run is logged as an error.
 * RegisterCustomSymbols follows a chain of lookups: the assembly, the EmojiModSystem type, the
 * static non-public Registry, its _knownCodepoints field and its SortedCodepoints property. It
 * logs a warning and stops at the first piece that is missing. After adding the keys, it rebuilds
 * SortedCodepoints from the whole set, ordered by length descending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace zenvonix.Modules.Icons;

public static class EmojimeIntegration
{
    private const string ShortcodesAssetPath = "zenvonix:emojime-pack/shortcodes.json";
    /// <summary>
    /// Client API for which registration was last scheduled, compared by reference.
    /// </summary>
    private static ICoreClientAPI? _initializedFor;

    public static void TryInitialize(ICoreClientAPI capi)
    {
        // Guards against scheduling a second delayed registration if called again in the same game;
        // a later game gets a new EmojiMe registry and needs its own.
        if (_initializedFor == capi) return;

        var mod = capi.ModLoader.GetMod("emojime");
        if (mod == null)
        {
            capi.Logger.Notification("[CyterexIcons] emojime mod not found, skipping integration");
            return;
        }

        // Defer initialization to avoid race condition with EmojiModSystem
        capi.Event.RegisterCallback(dt =>
        {
            try
            {
                RegisterCustomSymbols(capi);
            }
            catch (Exception ex)
            {
                capi.Logger.Error("[CyterexIcons] Failed to register custom symbols: {0}", ex);
            }
        }, 2000); // Delay 2 seconds to let emojime initialize

        // This is set only after scheduling; it is not set when emojime is missing, so a later
        // call checks again.
        _initializedFor = capi;
    }

    private static void RegisterCustomSymbols(ICoreClientAPI capi)
    {
        // Returns null when the asset does not exist.
        var asset = capi.Assets.TryGet(new AssetLocation(ShortcodesAssetPath), loadAsset: true);
        if (asset == null)
        {
            capi.Logger.Warning("[CyterexIcons] shortcodes.json not found at {0}", ShortcodesAssetPath);
            return;
        }

        var jsonData = System.Text.Encoding.UTF8.GetString(asset.Data);
        // The JSON must be a flat object with string values; any other shape makes Deserialize
        // throw, and that exception reaches the error handler in TryInitialize.
        var shortcodes = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(jsonData);

        // An empty object or JSON null ends the run silently.
        if (shortcodes == null || shortcodes.Count == 0) return;

        // Use reflection to access internal emojime types
        var emojimeAssembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "emojime");

        if (emojimeAssembly == null)
        {
            capi.Logger.Warning("[CyterexIcons] emojime assembly not found");
            return;
        }

        var emojiModSystemType = emojimeAssembly.GetType("EmojiMe.EmojiModSystem");
        if (emojiModSystemType == null)
        {
            capi.Logger.Warning("[CyterexIcons] EmojiModSystem not found");
            return;
        }

        // Get EmojiModSystem instance
        var registryProperty = emojiModSystemType.GetProperty("Registry", BindingFlags.Static | BindingFlags.NonPublic);
        if (registryProperty == null)
        {
            capi.Logger.Warning("[CyterexIcons] EmojiRegistry property not found");
            return;
        }

        // Registry is static, so there is no target instance.
        var registry = registryProperty.GetValue(null);
        if (registry == null)
        {
            capi.Logger.Warning("[CyterexIcons] EmojiRegistry is null, emojime may not be initialized yet");
            return;
        }

        // Access the _knownCodepoints HashSet
        var registryType = registry.GetType();
        var knownCodepointsField = registryType.GetField("_knownCodepoints", BindingFlags.NonPublic | BindingFlags.Instance);
        var sortedCodepointsProperty = registryType.GetProperty("SortedCodepoints");

        if (knownCodepointsField == null || sortedCodepointsProperty == null)
        {
            capi.Logger.Warning("[CyterexIcons] Could not find required EmojiRegistry fields");
            return;
        }

        var knownCodepoints = knownCodepointsField.GetValue(registry);
        if (knownCodepoints == null)
        {
            capi.Logger.Warning("[CyterexIcons] _knownCodepoints is null");
            return;
        }

        // Add our custom entries
        var addMethod = knownCodepoints.GetType().GetMethod("Add");
        int addedCount = 0;

        // Only each key is passed to Add. Per-entry exceptions are ignored, and addedCount counts
        // every Invoke that did not throw, which can include keys already present.
        foreach (var (shortcode, codepoint) in shortcodes)
        {
            try
            {
                addMethod?.Invoke(knownCodepoints, new object[] { shortcode });
                addedCount++;
            }
            catch
            {
                // Ignore errors
            }
        }

        // Update SortedCodepoints to reflect new additions
        try
        {
            // Selects the two-parameter OrderByDescending(source, keySelector) and closes it over
            // string elements and int keys.
            var orderByMethod = typeof(System.Linq.Enumerable).GetMethods().FirstOrDefault(m => m.Name == "OrderByDescending" && m.GetParameters().Length == 2)
                ?.MakeGenericMethod(typeof(string), typeof(int));

            if (orderByMethod != null)
            {
                // The set is passed as the source, which only works if it enumerates strings;
                // otherwise Invoke throws into the catch below. For example, {"ab","abcd","a"}
                // orders to "abcd","ab","a".
                var ordered = orderByMethod.Invoke(null, new object[] { knownCodepoints, (Func<string, int>)(s => s.Length) });
                if (ordered != null)
                {
                    var toListMethod = typeof(System.Linq.Enumerable).GetMethod("ToList")
                        ?.MakeGenericMethod(typeof(string));

                    if (toListMethod != null)
                    {
                        // ToList turns the lazy ordering into a List<string> to store in
                        // SortedCodepoints.
                        var list = toListMethod.Invoke(null, new object[] { ordered });
                        if (list != null)
                        {
                            sortedCodepointsProperty.SetValue(registry, list);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If this fails, the keys already added stay in the set while SortedCodepoints keeps
            // its previous value.
            capi.Logger.Warning("[CyterexIcons] Could not update SortedCodepoints: {0}", ex.Message);
        }

        capi.Logger.Notification("[CyterexIcons] Added {0} custom Unicode codepoints to emojime", addedCount);
    }
}
