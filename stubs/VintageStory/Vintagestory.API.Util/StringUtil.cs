// Stand-in of the game's type Vintagestory.API.Util.StringUtil: string helpers.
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
    public static class StringUtil
    {
        /// <summary>Lower case with diacritics removed, for searching.</summary>
        public static string ToSearchFriendly(this string text)
        {
            if (text == null) return null;
            var norm = text.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (char c in norm) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant();
        }
        public static int ToInt(this string text, int defaultValue = 0) => int.TryParse(text, out int v) ? v : defaultValue;
        /// <summary>
        /// A null text gives false here, while the game reads the text's characters and so throws
        /// on null.
        /// </summary>
        public static bool StartsWithFast(this string text, string value) => text != null && text.StartsWith(value, StringComparison.Ordinal);
        public static bool StartsWithOrdinal(this string text, string value) => text != null && text.StartsWith(value, StringComparison.Ordinal);
        public static float ToFloat(this string text, float defaultValue = 0) => float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public static string UcFirst(this string text) => string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
    }
}
