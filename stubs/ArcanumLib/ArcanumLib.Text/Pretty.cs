// Stand-in of the maker's type ArcanumLib.Text.Pretty: turns codes like "game:drifter-normal" into readable words. Extension methods on string, as the callers use them.
using System;
using System.Globalization;
using System.Linq;

namespace ArcanumLib.Text
{
    public static class Pretty
    {
        /// <summary>"kill_entity" → "Kill Entity"; null or blank → null.</summary>
        public static string Readable(this string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var words = raw.Trim().Replace('_', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", words.Select(w => char.ToUpper(w[0], CultureInfo.InvariantCulture) + w.Substring(1)));
        }

        /// <summary>The part after the last ':' or '/' ("game:creature/wolf" → "wolf").</summary>
        public static string LastSegment(this string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return code;
            int i = code.LastIndexOfAny(new[] { ':', '/' });
            return i >= 0 ? code.Substring(i + 1) : code;
        }

        /// <summary>True when the code matches the pattern, where * stands for any text.</summary>
        public static bool MatchesPattern(this string code, string pattern) => global::Vintagestory.API.Util.WildcardUtil.Match(pattern, code);

        /// <summary>A target code without its domain, made readable ("game:wolf-male" → "Wolf Male"); wildcards are dropped.</summary>
        public static string TargetCode(this string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            string path = code.Contains(':') ? code.Substring(code.IndexOf(':') + 1) : code;
            return Readable(path.Replace("*", "").Trim('-', '_', ' '));
        }
    }
}
