/*
 * Paints a hexagonal coin on a soft halo. r is 85% of sz, the halo disc reaches 1.15r (about .98
 * sz) at quarter alpha, and DrawHexagon then fills and outlines the plate.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:rune-currency-simple")]
internal sealed class RuneCurrencySimpleIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        double r = sz * 0.85;
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.25);
        ctx.Arc(cx, cy, r * 1.15, 0, Math.PI * 2);
        ctx.Fill();
        DrawHexagon(ctx, cx, cy, r, color);
    }

    private static void DrawHexagon(Context ctx, double cx, double cy, double r, RGBA color)
    {
        for (int i = 0; i < 6; i++)
        {
            // The first vertex is at -π/2, straight up on screen, and each next one is 60° further
            // on. This gives a point-topped hexagon with circumradius r.
            double a = -Math.PI / 2 + i * 2 * Math.PI / 6;
            double px = cx + Math.Cos(a) * r;
            double py = cy + Math.Sin(a) * r;
            if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
        }
        ctx.ClosePath();
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.75);
        // FillPreserve keeps the hexagon path for the lighter outline stroke. The line width set
        // here stays on the context after the method returns.
        ctx.FillPreserve();
        ctx.SetSourceRGBA(color.R * 1.2, color.G * 1.2, color.B * 1.2, color.A);
        ctx.LineWidth = r * 0.08;
        ctx.Stroke();
    }
}
