// Stand-in of the maker's library type ArcanumLib.Gui.Primitives.CairoPrimitives: Cairo drawing helpers called on a Context.
using ArcanumLib.Gui.Theme;
using Cairo;

namespace ArcanumLib.Gui.Primitives
{
    public static class CairoPrimitives
    {
        public static void FillRoundedRect(this Context ctx, double x, double y, double w, double h, double r, RGBA color)
            => ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, color);

        public static void StrokeRoundedRect(this Context ctx, double x, double y, double w, double h, double r, RGBA color, double lineWidth)
            => ArcanumGuiTheme.StrokeRoundedRect(ctx, x, y, w, h, r, color, lineWidth);

        /// <summary>A rounded card: vertical gradient from top to bottom colour, then its border.</summary>
        public static void DrawCardBackground(this Context ctx, double x, double y, double w, double h, double r, RGBA top, RGBA bottom, RGBA border, double lineWidth)
        {
            ArcanumGuiTheme.FillRoundedRectVerticalGradient(ctx, x, y, w, h, r, top, bottom);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + lineWidth / 2, y + lineWidth / 2, w - lineWidth, h - lineWidth, r, border, lineWidth);
        }
    }
}
