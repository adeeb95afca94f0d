// Stand-in of ArcanumLib's type ArcanumLib.Gui.Theme.ArcanumGuiTheme: the library's theme: dialog bounds, palette and
// Cairo drawing helpers.
using System;
using Cairo;
using Vintagestory.API.Client;

namespace ArcanumLib.Gui.Theme
{
    public static class ArcanumGuiTheme
    {
        public static GuiThemePalette Palette { get; set; } = new GuiThemePalette();

        /// <summary>Bounds of a settings-size dialog (600 x 640, padded by 10).</summary>
        public static ElementBounds ArcanumConfigDialogBounds() => ElementBounds.Fixed(0, 0, 600, 640).WithFixedPadding(10);

        public static void RoundedRectPath(Context ctx, double x, double y, double w, double h, double r)
        {
            r = Math.Max(0, Math.Min(r, Math.Min(w, h) / 2));
            ctx.NewPath();
            ctx.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
            ctx.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
            ctx.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
            ctx.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
            ctx.ClosePath();
        }

        public static void FillRoundedRect(Context ctx, double x, double y, double w, double h, double r, RGBA color)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            color.Apply(ctx);
            ctx.Fill();
        }

        public static void StrokeRoundedRect(Context ctx, double x, double y, double w, double h, double r, RGBA color, double lineWidth)
        {
            RoundedRectPath(ctx, x, y, w, h, r);
            color.Apply(ctx);
            ctx.LineWidth = lineWidth;
            ctx.Stroke();
        }

        /// <summary>A soft glow around a rectangle: rings growing out to glowSize, fading out.</summary>
        public static void DrawGlow(Context ctx, double x, double y, double w, double h, double glowSize, double radius, RGBA color)
        {
            const int steps = 6;
            for (int i = 1; i <= steps; i++)
            {
                double d = glowSize * i / steps;
                StrokeRoundedRect(ctx, x - d, y - d, w + 2 * d, h + 2 * d, radius + d, color.WithAlpha(color.A * (1 - (i - 1) / (double)steps)), glowSize / steps + 0.5);
            }
        }
    }
}
