/*
 * Collects info-GUI tab definitions and a title key from every loaded mod's config/infogui.json
 * and publishes them on ServerInfoGui. For each mod it first asks the asset system for the file
 * under the mod's own domain. If that yields no text, it reads the file from the mod's source
 * folder on disk. Valid tabs from all mods are joined in mod order, while the title follows a
 * last-writer-wins rule. Nothing is published until assets report ready, and an empty result
 * leaves the existing ServerInfoGui values untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using VsQuest.Gui;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Definition for a single tab in the info GUI.
    /// </summary>
    public class InfoGuiTabDefinition
    {
        /// <summary>Localization key for the tab button label.</summary>
        public string TabLangKey;
        /// <summary>Localization key for the tab body text.</summary>
        public string BodyLangKey;

        public InfoGuiTabDefinition(string tabLangKey, string bodyLangKey)
        {
            TabLangKey = tabLangKey;
            BodyLangKey = bodyLangKey;
        }
    }

    /// <summary>
    /// Loads tab definitions from each mod's config/infogui.json.
    /// </summary>
    public static class InfoGuiConfigLoader
    {
        private const string ConfigPath = "config/infogui.json";

        public static void LoadFromMods(ICoreAPI api)
        {
            // Both early returns leave ServerInfoGui as it was, so the method can be called again
            // once mods and assets are available.
            if (api?.ModLoader?.Mods == null) return;
            if (!LocalizationUtils.AssetsAreReady(api.Assets)) return;

            var tabs = new List<InfoGuiTabDefinition>();
            string title = null;

            foreach (var mod in api.ModLoader.Mods)
            {
                if (mod?.Info == null) continue;

                string json = null;
                try
                {
                    // Builds a domain-qualified location such as "somemod:config/infogui.json", so
                    // each mod's file is looked up in that mod's own asset domain.
                    var assetLoc = new AssetLocation(mod.Info.ModID + ":" + ConfigPath);
                    var asset = api.Assets.TryGet(assetLoc, true);
                    if (asset != null) json = asset.ToText();
                }
                catch (Exception e)
                {
                    QuestLog.Swallow(e, "system/errors", "[InfoGuiConfigLoader]", api);
                }

                // The disk fallback runs only when the asset lookup produced no text, either
                // because the asset was absent or because the lookup threw and was swallowed.
                if (json == null && !string.IsNullOrWhiteSpace(mod.SourcePath))
                {
                    try
                    {
                        string configPath = Path.Combine(mod.SourcePath, ConfigPath);
                        if (File.Exists(configPath))
                            json = File.ReadAllText(configPath);
                    }
                    catch (Exception e)
                    {
                        QuestLog.Swallow(e, "system/errors", "[InfoGuiConfigLoader]", api);
                    }
                }

                if (string.IsNullOrWhiteSpace(json))
                    continue;

                try
                {
                    // Any exception from parsing or reading entries is caught below and logged
                    // with the mod id. Tabs this mod added to the shared list before the failure
                    // stay in it.
                    JsonObject root = JsonObject.FromJson(json);
                    if (root == null) continue;

                    JsonObject[] tabsArr = root["tabs"]?.AsArray();
                    if (tabsArr != null)
                    {
                        foreach (var tab in tabsArr)
                        {
                            string tabKey = tab["tabLangKey"]?.AsString();
                            string bodyKey = tab["bodyLangKey"]?.AsString();
                            // Entries missing either key, or with a blank one, are dropped without
                            // a log. Identical entries from different mods are all kept.
                            if (!string.IsNullOrWhiteSpace(tabKey) && !string.IsNullOrWhiteSpace(bodyKey))
                                tabs.Add(new InfoGuiTabDefinition(tabKey, bodyKey));
                        }
                    }

                    string titleKey = root["titleKey"]?.AsString();
                    // Because mods are visited in ModLoader.Mods order, a later mod's titleKey
                    // replaces an earlier one.
                    if (!string.IsNullOrWhiteSpace(titleKey))
                        title = titleKey;
                }
                catch (Exception e)
                {
                    QuestLog.Warning("system/errors", "[InfoGuiConfigLoader] Failed to load {0} from mod '{1}': {2}", ConfigPath, mod.Info?.ModID, e);
                }
            }

            // The tab list is replaced only when at least one valid tab was found, so zero tabs
            // keeps the previous ServerInfoGui.Tabs.
            if (tabs.Count > 0)
                ServerInfoGui.Tabs = tabs;
            if (!string.IsNullOrWhiteSpace(title))
                ServerInfoGui.TitleKey = title;
        }
    }
}
