/*
 * Turns an "r,g,b" or "r,g,b,a" string of integers into an RGBA and returns the given fallback for
 * blank input, fewer than three parts or any component that fails to parse, so a partly valid
 * string never yields a partial color.
 */
using ArcanumLib.Gui.Theme;

namespace VsQuest{
    /// <summary>
    /// Parser for rune color strings.
    /// Handles comma-separated RGBA values with validation and fallback.
    /// </summary>
    public static class RuneColorParser {
        public static RGBA Parse(string colorStr, RGBA fallback) {
            if (string.IsNullOrWhiteSpace(colorStr)) return fallback;
            var parts = colorStr.Split(',');
            if (parts.Length < 3) return fallback;
            if (!TryParseComponent(parts[0], out int r)) return fallback;
            if (!TryParseComponent(parts[1], out int g)) return fallback;
            if (!TryParseComponent(parts[2], out int b)) return fallback;
            int a = 255;
            // Alpha defaults to 255 (fully opaque) and is divided by 255.0, e.g. 128 gives about
            // 0.502; parts after the fourth are ignored.
            if (parts.Length >= 4 && !TryParseComponent(parts[3], out a)) return fallback;
            return RGBA.From(r, g, b, a / 255.0);
        }

        private static bool TryParseComponent(string raw, out int value) {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            return int.TryParse(raw.Trim(), out value);
        }
    }
}
