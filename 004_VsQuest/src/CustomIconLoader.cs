using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Icons;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace VsQuest
{
    // ---------------------------------------------------------------
    // Models for JSON config: config/customicons.json
    // ---------------------------------------------------------------

    /// <summary>
    /// Root of the JSON file.
    /// </summary>
    public class CustomIconConfig
    {
        public List<CustomIconEntry> customIcons { get; set; } = new List<CustomIconEntry>();
    }

    /// <summary>
    /// Maps a GUI key to a template plus named args.
    /// </summary>
    public class CustomIconEntry
    {
        public string key { get; set; }
        public string template { get; set; }
        public Dictionary<string, object> args { get; set; } = new Dictionary<string, object>();
    }

    // ---------------------------------------------------------------
    // Loader: reads the config of every loaded mod and localization domain.
    // ---------------------------------------------------------------

    public static class CustomIconLoader
    {
        private const string ConfigPath = "config/customicons.json";

        /// <summary>
        /// Each mod id and extra localization domain is tried once; a later file registering the
        /// same key may replace an earlier one, depending on CustomIconRegistry.
        /// </summary>
        public static void Load(ICoreClientAPI capi, ILogger logger)
        {
            if (capi?.Assets == null) return;

            var hostModIds = new List<string>();
            foreach (var m in capi.ModLoader.Mods)
            {
                var modId = m.Info.ModID;
                if (!string.IsNullOrWhiteSpace(modId)) hostModIds.Add(modId);
            }
            foreach (var domain in LocalizationUtils.GetNestedLocalizationDomains())
            {
                if (!string.IsNullOrWhiteSpace(domain) && !hostModIds.Contains(domain))
                    hostModIds.Add(domain);
            }

            foreach (var modId in hostModIds)
            {
                if (string.IsNullOrWhiteSpace(modId)) continue;
                // The try is per domain, so one broken file is logged and the rest still load.
                try
                {
                    // Tries the plain config path in the mod's domain first, then an
                    // assets-prefixed path under the same domain.
                    var asset = capi.Assets.TryGet(new AssetLocation(modId, ConfigPath), true)
                             ?? capi.Assets.TryGet(new AssetLocation(modId, $"assets/{modId}/{ConfigPath}"), true);
                    if (asset == null) continue;

                    var config = asset.ToObject<CustomIconConfig>();
                    if (config?.customIcons == null) continue;

                    foreach (var entry in config.customIcons)
                    {
                        // Bad entries are skipped with a warning rather than aborting the whole
                        // file.
                        if (string.IsNullOrWhiteSpace(entry.key))
                        {
                            logger.Warning("[CustomIconLoader] Skipped icon with empty key in {0}", asset.Location);
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(entry.template))
                        {
                            logger.Warning("[CustomIconLoader] Icon '{0}' has no template in {1}", entry.key, asset.Location);
                            continue;
                        }

                        if (CustomIconTemplateRegistry.TryBuild(entry.template, entry.args, out var renderer))
                        {
                            CustomIconRegistry.Register(entry.key, renderer);
                            logger.Notification("[CustomIconLoader] Registered '{0}' ({1}) from {2}", entry.key, entry.template, asset.Location);
                        }
                        else
                        {
                            logger.Warning("[CustomIconLoader] Unknown template '{0}' for icon '{1}' in {2}", entry.template, entry.key, asset.Location);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("[CustomIconLoader] Failed to load icons from {0}: {1}", modId, ex);
                }
            }
        }
    }

    // ---------------------------------------------------------------
    // Custom pack API — simpler than raw template registration.
    // A mod extends this class and implements RegisterIcons().
    // Inside, call CustomIconRegistry.Register(key, renderer) for every icon.
    // ---------------------------------------------------------------

    /// <summary>
    /// Base class for mods that want to bundle their own icons or logic.
    /// Skip this and use <see cref="CustomIconTemplateRegistry"/> if you only need
    /// templates and JSON config.
    /// </summary>
    public abstract class CustomIconPack
    {
        /// <summary>
        /// Override and call <see cref="CustomIconRegistry.Register"/> for each key you want to own.
        /// </summary>
        public abstract void RegisterIcons();
    }

    // ---------------------------------------------------------------
    // Template registry — named factory of ICustomIconRenderer instances.
    // Mods can register their own templates so JSON configs can
    // reference them by template name.
    // ---------------------------------------------------------------
    public static class CustomIconTemplateRegistry
    {
        /// <summary>
        /// Factory signature. Implementations read their required args out of the
        /// provided dict and return a fully-configured
        /// <see cref="ICustomIconRenderer"/> instance.
        /// </summary>
        public delegate ICustomIconRenderer Builder(Dictionary<string, object> args);

        /// <summary>
        /// Case-insensitive keys let JSON refer to a template with any casing.
        /// </summary>
        private static readonly Dictionary<string, Builder> _builders =
            new Dictionary<string, Builder>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Register a new template by name (case-insensitive).</summary>
        public static void Register(string name, Builder builder)
        {
            if (string.IsNullOrWhiteSpace(name) || builder == null) return;
            // Registering an existing name replaces the earlier builder.
            _builders[name] = builder;
        }

        /// <summary>
        /// Build a renderer from a registered template. Returns false when the
        /// template is unknown or the factory threw, so the caller can skip the
        /// icon gracefully without crashing the whole pack.
        /// </summary>
        public static bool TryBuild(string name, Dictionary<string, object> args, out ICustomIconRenderer renderer)
        {
            // A null template name would throw from the dictionary lookup here; the loader filters
            // blank names before calling.
            if (_builders.TryGetValue(name, out var builder) && builder != null)
            {
                try
                {
                    renderer = builder(args ?? new Dictionary<string, object>());
                    return renderer != null;
                }
                catch (Exception ex)
                {
                    // A throwing factory is logged and reported as false, like an unknown
                    // template.
                    QuestLog.Swallow(ex, "quests/quest-events", "[CustomIconTemplateRegistry]");
                }
            }
            renderer = null;
            return false;
        }

        /// <summary>Whether a template with the given name has been registered.</summary>
        public static bool Has(string name) =>
            !string.IsNullOrWhiteSpace(name) && _builders.ContainsKey(name);
    }
}
