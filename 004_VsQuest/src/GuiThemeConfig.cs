/*
 * Theme palette for GUI drawing. Colours are kept as hex strings and turned into Cairo colours by
 * the static HexToColor. Transparency, border width and corner radius are kept as separate
 * doubles. Every member is a public field with an inline default, so a new instance carries the
 * full default theme.
 */
using System;
using System.Globalization;
using Cairo;

namespace VsQuest
{
    [Serializable]
    public class GuiThemeConfig
    {
        // Hex to Cairo.Color helper.
        public static Cairo.Color HexToColor(string hex, double alpha = 1.0)
        {
            // Null, empty or whitespace input gives black at the requested alpha instead of
            // throwing.
            if (string.IsNullOrWhiteSpace(hex)) return new Cairo.Color(0, 0, 0, alpha);
            try
            {
                // The leading '#' is optional. Only the next six characters are read, so the last
                // pair of an eight-digit value is ignored.
                if (hex.StartsWith("#")) hex = hex.Substring(1);
                // A string shorter than six digits makes Substring throw, and a non-hex pair makes
                // Parse throw. Both cases go to the catch below and return black.
                int r = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                int g = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                // Each byte is scaled into the range 0..1 for Cairo. For example, "#FF0080" gives
                // r = 255/255 = 1.0, g = 0 and b = 128/255 ≈ 0.502, and alpha passes through
                // unchanged.
                return new Cairo.Color(r / 255.0, g / 255.0, b / 255.0, alpha);
            }
            catch
            {
                return new Cairo.Color(0, 0, 0, alpha);
            }
        }

        // ── Core palette ────────────────────────────────────────────────
        public string PrimaryAccent = "#FF6B35";
        public string SecondaryAccent = "#3B82F6";
        public string CurrencyColor = "#F59E0B";
        public string Success = "#22C55E";
        public string Danger = "#EF4444";
        public string Warning = "#FBBF24";
        public string Gold = "#FFD700";

        public string TextPrimary = "#E5E7EB";
        public string TextSecondary = "#9CA3AF";
        public string TextMuted = "#6B7280";
        public string TextDark = "#666666";
        public string TextDim = "#888888";
        public string TextWhite = "#FFFFFF";

        // ── Surface / border for dialogs and shop cards ─────────────────
        public string BgTop = "#1a0a00";
        public string BgBottom = "#0d0500";
        /// <summary>
        /// Alpha values are kept next to their colours because HexToColor reads only RGB and takes
        /// alpha as its own argument.
        /// </summary>
        public double BgAlpha = 0.95;
        public string BorderColor = "#FF6B35";
        public double BorderAlpha = 0.55;
        public double BorderWidth = 2.0;
        public double BorderRadius = 8.0;

        // ── Shop-specific residue that doesn't fit elsewhere ────────────
        public string ShopSeparator = "#666666";
        public string PoolPreview = "#6B7280";
        public string QualityPreview = "#9CA3AF";
        public string CostCanBuy = "#60A5FA";
        public string CostCannotBuy = "#CD5C5C";
        public string PityBarBg = "#374151";

        // ── HUD overlays ────────────────────────────────────────────────
        public string HudBg = "#000000";
        public double HudBgAlpha = 0.7;
        public string HudBorder = "#FF6B35";
        public string HudProgressGreen = "#22C55E";
        public string HudProgressYellow = "#F59E0B";
        public string HudProgressRed = "#EF4444";
        public string HudLabel = "#E5E7EB";
        public string HudValue = "#FFFFFF";
    }
}
