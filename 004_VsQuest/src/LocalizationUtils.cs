using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace VsQuest
{
    /// <summary>
    /// Lookups that never throw: the game's lang entries, the lang files of the nested domains (quest packs
    /// and add-ons that register their domain here), and an optional dynamic resolver that is asked first.
    /// Unresolved keys come back as the key itself (GetSafe/GetL) or as the caller's fallback (GetSafeMatching).
    /// </summary>
    public static class LocalizationUtils
    {
        public delegate bool DynamicLocalizationResolver(string key, string languageCode, out string value);

        /// <summary>Asked for a key that no lang file translates, before the nested files; returning true supplies the text.</summary>
        public static DynamicLocalizationResolver DynamicResolver { get; set; }

        private static readonly List<string> nestedDomains = new List<string> { "brinevan", "vsquest" };
        // language code -> full key (domain:key) -> text
        private static readonly Dictionary<string, Dictionary<string, string>> nestedEntries =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object sync = new object();

        public static IReadOnlyList<string> GetNestedLocalizationDomains()
        {
            lock (sync) return nestedDomains.ToList();
        }

        public static void SetNestedLocalizationDomains(IEnumerable<string> domains)
        {
            lock (sync)
            {
                nestedDomains.Clear();
                foreach (var d in domains ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    if (!nestedDomains.Any(x => string.Equals(x, d, StringComparison.OrdinalIgnoreCase))) nestedDomains.Add(d);
                }
            }
        }

        public static void InvalidateCaches()
        {
            lock (sync) nestedEntries.Clear();
        }

        public static bool AssetsAreReady(IAssetManager assets)
        {
            try { return assets?.AllAssets != null && assets.AllAssets.Count > 0; }
            catch { return false; }
        }

        /// <summary>Loads lang/&lt;code&gt;.json and lang/&lt;code&gt;/*.json of every nested domain.</summary>
        public static void LoadNestedLanguageFiles(ICoreAPI api, string languageCode = null)
        {
            if (api?.Assets == null) return;
            string code = string.IsNullOrWhiteSpace(languageCode) ? Lang.CurrentLocale : languageCode;
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var domain in GetNestedLocalizationDomains())
            {
                List<IAsset> assets;
                try { assets = api.Assets.GetMany("lang/", domain); }
                catch { continue; }
                foreach (var asset in assets)
                {
                    string path = asset.Location.Path;
                    if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!path.Equals("lang/" + code + ".json", StringComparison.OrdinalIgnoreCase)
                        && !path.StartsWith("lang/" + code + "/", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(asset.ToText());
                        if (dict == null) continue;
                        foreach (var kv in dict)
                        {
                            entries[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        api.Logger?.Warning("[vsquest] Failed to read lang file {0}: {1}", asset.Location, ex.Message);
                    }
                }
            }
            lock (sync) nestedEntries[code] = entries;
        }

        /// <summary>Text of the key from the nested lang files (key with or without domain), else null.</summary>
        public static string GetFromNested(string key, string languageCode = null)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string code = string.IsNullOrWhiteSpace(languageCode) ? Lang.CurrentLocale : languageCode;
            lock (sync)
            {
                if (!nestedEntries.TryGetValue(code, out var entries)) return null;
                if (entries.TryGetValue(key, out var value)) return value;
                if (key.Contains(':')) return null;
                foreach (var domain in nestedDomains)
                {
                    if (entries.TryGetValue(domain + ":" + key, out value)) return value;
                }
            }
            return null;
        }

        private static bool TryResolve(string key, string languageCode, bool strictDomains, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(key)) return false;
            string code = string.IsNullOrWhiteSpace(languageCode) ? Lang.CurrentLocale : languageCode;
            try
            {
                var resolver = DynamicResolver;
                if (resolver != null && !Lang.HasTranslation(key) && resolver(key, code, out value) && value != null) return true;
            }
            catch { }

            value = GetFromNested(key, code);
            if (value != null) return true;

            bool hasDomain = key.Contains(':');
            // Strict: a key without domain is only tried under the nested domains, never the game's.
            if ((hasDomain || !strictDomains) && Lang.HasTranslation(key))
            {
                value = Lang.GetL(code, key);
                return true;
            }
            if (!hasDomain)
            {
                foreach (var domain in GetNestedLocalizationDomains())
                {
                    if (Lang.HasTranslation(domain + ":" + key))
                    {
                        value = Lang.GetL(code, domain + ":" + key);
                        return true;
                    }
                }
            }
            value = null;
            return false;
        }

        private static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0 || text == null) return text;
            try { return string.Format(text, args); }
            catch (FormatException) { return text; }
        }

        /// <summary>Translation in the current language, else the key itself.</summary>
        public static string GetSafe(string key, params object[] args)
        {
            return GetL(Lang.CurrentLocale, key, args);
        }

        /// <summary>Translation in the given language, else the key itself.</summary>
        public static string GetL(string languageCode, string key, params object[] args)
        {
            if (key == null) return "";
            return Format(TryResolve(key, languageCode, false, out var value) ? value : key, args);
        }

        /// <summary>Translation if one exists, else the fallback.</summary>
        public static string GetSafeMatching(string key, string fallback)
        {
            return TryResolve(key, Lang.CurrentLocale, false, out var value) ? value : fallback;
        }

        /// <summary>As GetSafe, but a key without domain is only looked up under the nested domains.</summary>
        public static string GetSafeStrictDomains(string key, params object[] args)
        {
            if (key == null) return "";
            return Format(TryResolve(key, Lang.CurrentLocale, true, out var value) ? value : key, args);
        }

        /// <summary>Translation under the strict rule if one exists, else an empty string.</summary>
        public static string GetSafeMatchingStrictDomains(string key, params object[] args)
        {
            return TryResolve(key, Lang.CurrentLocale, true, out var value) ? Format(value, args) : "";
        }

        /// <summary>A word with no whitespace holding a domain colon or a dash, e.g. "brinevan:quest-title".</summary>
        public static bool LooksLikeLangKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.Any(char.IsWhiteSpace)) return false;
            return text.Contains(':') || text.Contains('-');
        }

        /// <summary>Text that looks like a lang key is translated; other text is returned as it is.</summary>
        public static string ResolveKeyOrText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text ?? "";
            if (!LooksLikeLangKey(text)) return text;
            return TryResolve(text, Lang.CurrentLocale, false, out var value) ? value : text;
        }

        /// <summary>Display name of the item or block with this code, else the code.</summary>
        public static string ResolveItemName(ICoreAPI api, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return code;
            try
            {
                var loc = new AssetLocation(code);
                CollectibleObject collectible = (CollectibleObject)api?.World?.GetItem(loc) ?? api?.World?.GetBlock(loc);
                if (collectible == null) return code;
                string name = new ItemStack(collectible).GetName();
                return string.IsNullOrWhiteSpace(name) ? code : name;
            }
            catch
            {
                return code;
            }
        }
    }
}
