// Stand-in of the game's type Vintagestory.API.Util.WildcardUtil: matching of codes with * wildcards.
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
using Vintagestory.GameContent;

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>True when the path matches the pattern, where * stands for any text (and, with allowedVariants, for one of those).</summary>
        public static bool Match(string pattern, string text, string[] allowedVariants = null)
        {
            if (pattern == null || text == null) return false;
            if (!pattern.Contains('*')) return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
            var m = System.Text.RegularExpressions.Regex.Match(text, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", "(.*)") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            return allowedVariants == null || m.Groups.Count < 2 || allowedVariants.Contains(m.Groups[1].Value);
        }
        public static bool Match(AssetLocation pattern, AssetLocation code, string[] allowedVariants = null)
            => pattern != null && code != null && pattern.Domain == code.Domain && Match(pattern.Path, code.Path, allowedVariants);
        /// <summary>Same domain, and the path matches the pattern's path.</summary>
        public static bool Match(AssetLocation pattern, AssetLocation code)
        {
            if (pattern == null || code == null) return false;
            if (pattern.Domain != code.Domain) return false;
            return Match(pattern.Path, code.Path);
        }
        public static bool Match(string needle, string haystack)
        {
            if (needle == null || haystack == null) return false;
            string pattern = needle.StartsWith("@") ? needle.Substring(1)
                : System.Text.RegularExpressions.Regex.Escape(needle).Replace("\\*", ".*");
            return System.Text.RegularExpressions.Regex.IsMatch(haystack, "^" + pattern + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
