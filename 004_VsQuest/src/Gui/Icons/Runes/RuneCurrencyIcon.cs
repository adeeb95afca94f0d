using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

/// <summary>
/// A sharp, geometric &quot;rune currency&quot; coin — a hexagonal shard with an
/// inner rounded core, set on a soft halo.
/// </summary>
[IconKey("vsquest:rune-currency")]
internal sealed class RuneCurrencyIcon : VectorIconBase
{
    /// <summary>
    /// Every later colour is derived from the tint; channels scaled by 1.2 or 1.3 can exceed 1, and
    /// Cairo clamps them.
    /// </summary>
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // r = 0.85·sz and the halo reaches 1.15·r ≈ 0.98·sz, about twice the ±0.3·sz most other
        // icons use, so sz here acts more like a radius.
        double r = sz * 0.85;

        // Soft halo behind the plate.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.25);
        ctx.Arc(cx, cy, r * 1.15, 0, Math.PI * 2);
        ctx.Fill();

        // Outer hexagon plate.
        DrawHexagon(ctx, cx, cy, r, color);

        // Inner lighter ring.
        ctx.SetSourceRGBA(color.R * 1.2, color.G * 1.2,
            color.B * 1.2, color.A * 0.9);
        // Set before Arc; Cairo reads line width at stroke time, and the hexagon outline has
        // already changed it.
        ctx.LineWidth = sz * 0.08;
        ctx.Arc(cx, cy, r * 0.45, 0, Math.PI * 2);
        ctx.Stroke();

        // Center bright dot — "core".
        ctx.SetSourceRGBA(color.R * 1.3, color.G * 1.3,
            color.B * 1.3, color.A);
        ctx.Arc(cx, cy, r * 0.18, 0, Math.PI * 2);
        ctx.Fill();
    }

    /// <summary>
    /// Leaves line width set to r·0.08 on the context for whatever draws next.
    /// </summary>
    private static void DrawHexagon(Context ctx, double cx, double cy, double r,
        RGBA color)
    {
        for (int i = 0; i < 6; i++)
        {
            // Starts at −π/2, so the first vertex is straight up and the hexagon is point-up.
            double a = -Math.PI / 2 + i * 2 * Math.PI / 6;
            double px = cx + Math.Cos(a) * r;
            double py = cy + Math.Sin(a) * r;
            if (i == 0) ctx.MoveTo(px, py);
            else ctx.LineTo(px, py);
        }
        ctx.ClosePath();

        // Base fill in the tinted runes color.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.75);
        // FillPreserve keeps the path so the outline strokes the same hexagon.
        ctx.FillPreserve();

        // Lighter outline for legibility on any palette.
        ctx.SetSourceRGBA(color.R * 1.2, color.G * 1.2,
            color.B * 1.2, color.A);
        ctx.LineWidth = r * 0.08;
        ctx.Stroke();
    }
}
