// Stand-in of the maker's type ArcanumLib.Gui.Hud.HudThemeColors: the colours of a HUD theme.
namespace ArcanumLib.Gui.Hud
{
    public class HudThemeColors
    {
        public string bgTop, bgBottom, border, textPrimary, textSecondary, accent, accentSecondary,
            danger, success, title, barBg, barFill, barFillLow, parchment, pending;
        public double? bgAlpha, borderAlpha;

        /// <summary>A new set: the overlay's set values win, unset ones keep these.</summary>
        public HudThemeColors Merge(HudThemeColors o)
        {
            if (o == null) return this;
            return new HudThemeColors
            {
                bgTop = o.bgTop ?? bgTop, bgBottom = o.bgBottom ?? bgBottom, border = o.border ?? border,
                textPrimary = o.textPrimary ?? textPrimary, textSecondary = o.textSecondary ?? textSecondary,
                accent = o.accent ?? accent, accentSecondary = o.accentSecondary ?? accentSecondary,
                danger = o.danger ?? danger, success = o.success ?? success, title = o.title ?? title,
                barBg = o.barBg ?? barBg, barFill = o.barFill ?? barFill, barFillLow = o.barFillLow ?? barFillLow,
                parchment = o.parchment ?? parchment, pending = o.pending ?? pending,
                bgAlpha = o.bgAlpha ?? bgAlpha, borderAlpha = o.borderAlpha ?? borderAlpha
            };
        }
    }
}
