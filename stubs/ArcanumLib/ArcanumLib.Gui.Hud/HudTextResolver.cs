// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudTextResolver: turns HUD text ("mob:<code>", a lang key, or plain text) into what is shown.
using System;
using System.Linq;

namespace ArcanumLib.Gui.Hud
{
    public static class HudTextResolver
    {
        public const string MobPrefix = "mob:";

        /// <summary>
        /// "mob:&lt;entity code&gt;" goes to the mob resolver; other text with a domain colon or a dash
        /// and no spaces to the lang resolver. A resolver returning null leaves the text (without
        /// the mob prefix) as it is.
        /// </summary>
        /// <summary>The same, with the game's lang files as the lang resolver.</summary>
        public static string Resolve(string text, Func<string, string> mobResolver)
            => Resolve(text, mobResolver, key => global::Vintagestory.API.Config.Lang.GetIfExists(key));

        public static string Resolve(string text, Func<string, string> mobResolver, Func<string, string> langResolver)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (text.StartsWith(MobPrefix, StringComparison.OrdinalIgnoreCase))
            {
                string code = text.Substring(MobPrefix.Length);
                return mobResolver?.Invoke(code) ?? code;
            }
            bool looksLikeKey = !text.Any(char.IsWhiteSpace) && (text.Contains(':') || text.Contains('-'));
            if (!looksLikeKey) return text;
            return langResolver?.Invoke(text) ?? text;
        }
    }
}
