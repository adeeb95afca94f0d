using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace VsQuest
{
    /// <summary>Display names of creatures from their entity codes, through the "item-creature-*" lang keys.</summary>
    public static class MobLocalizationUtils
    {
        /// <summary>The code's path in lower case, without its domain ("brinevan:Scarab-Queen" gives "scarab-queen").</summary>
        public static string NormalizeMobCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return code;
            int colon = code.IndexOf(':');
            string path = colon >= 0 ? code.Substring(colon + 1) : code;
            return path.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The translated name of the creature code: "{domain}:item-creature-{path}", then the same
        /// key under "game"; null when neither is translated. Without a language code the current one is used.
        /// </summary>
        public static string GetMobDisplayName(string code) => GetMobDisplayName(code, null);

        public static string GetMobDisplayName(string code, string languageCode)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            var loc = new AssetLocation(code);
            foreach (var key in new[] { loc.Domain + ":item-creature-" + loc.Path, "game:item-creature-" + loc.Path })
            {
                string value = languageCode == null ? LocalizationUtils.GetSafeMatching(key, null) : LocalizationUtils.GetL(languageCode, key);
                if (!string.IsNullOrWhiteSpace(value) && value != key) return value;
            }
            return null;
        }

        public static string GetMobDisplayName(Entity entity) => GetMobDisplayName(entity?.Code?.ToString());
    }
}
