// Stand-in of the game's type Vintagestory.API.Config.Lang: translations: key to text from the loaded lang files, else the key, with string.Format arguments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Config
{
    public static class Lang
    {
        public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static string CurrentLocale = "en";
        public static void Load(string domain, string json)
        {
            var d = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            foreach (var kv in d) Entries[kv.Key.Contains(':') ? kv.Key : domain + ":" + kv.Key] = kv.Value;
        }
        static bool Lookup(string key, out string value)
        {
            if (key == null) { value = null; return false; }
            if (Entries.TryGetValue(key, out value)) return true;
            return !key.Contains(':') && Entries.TryGetValue("game:" + key, out value);
        }
        static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(text, args); } catch (FormatException) { return text; }
        }
        public static string Get(string key, params object[] args) => Format(Lookup(key, out var v) ? v : key, args);
        /// <summary>
        /// The langcode argument is ignored in this stub, which always reads the single loaded set
        /// of entries. The game's Lang.GetL translates into the language given.
        /// </summary>
        public static string GetL(string langcode, string key, params object[] args) => Get(key, args);
        /// <summary>
        /// The langcode argument is ignored here, as in GetL. The lookup is the same as GetMatching
        /// over the one loaded set, while the game's GetMatchingL uses the given language.
        /// </summary>
        public static string GetMatchingL(string langcode, string key, params object[] args) => GetMatching(key, args);
        public static string GetIfExists(string key, params object[] args) => Lookup(key, out var v) ? Format(v, args) : null;
        /// <summary>As Get, and where no entry has the key, an entry whose key has a * standing for any text matches it (e.g. "block-tower-*").</summary>
        public static string GetMatching(string key, params object[] args) => Format(LookupMatching(key, out var v) ? v : key, args);
        /// <summary>As GetMatching, null where no entry matches.</summary>
        public static string GetMatchingIfExists(string key, params object[] args) => LookupMatching(key, out var v) ? Format(v, args) : null;
        static bool LookupMatching(string key, out string value)
        {
            if (Lookup(key, out value)) return true;
            if (key == null) return false;
            string full = key.Contains(':') ? key : "game:" + key;
            foreach (var kv in Entries)
                if (kv.Key.Contains('*') && Vintagestory.API.Util.WildcardUtil.Match(kv.Key, full)) { value = kv.Value; return true; }
            return false;
        }
        public static bool HasTranslation(string key) => Lookup(key, out _);
        public static bool HasTranslation(string key, bool findWildcarded) => findWildcarded ? LookupMatching(key, out _) : Lookup(key, out _);
        public static bool HasTranslation(string key, bool findWildcarded, bool logErrors) => HasTranslation(key, findWildcarded);
    }
}
