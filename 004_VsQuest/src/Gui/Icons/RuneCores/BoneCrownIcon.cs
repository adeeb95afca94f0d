/*
 * Paints a crown: a faint disc at alpha .1, a seven-point zigzag with three peaks, and a brighter
 * diamond jewel at the centre, all scaled by r around (cx, cy).
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores;

[IconKey("vsquest:rune-core-crown")]
internal sealed class BoneCrownIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
    {
        // soft base plate so it reads against palettes
        ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * .1);
        ctx.Arc(cx, cy, r * .8, 0, Math.PI * 2);
        ctx.Fill();
        // zigzag crown outline
        ctx.SetSourceRGBA(c.R * 1.15, c.G * 1.15, c.B * 1.15, c.A * .9);
        ctx.LineWidth = r * .05;
        // The path is left open with no ClosePath, so only the zigzag is stroked. The centre peak
        // rises to cy - .35r, while the side peaks stop at cy - .05r.
        ctx.MoveTo(cx - r * .5, cy + r * .2);
        ctx.LineTo(cx - r * .45, cy - r * .05);
        ctx.LineTo(cx - r * .22, cy + r * .18);
        ctx.LineTo(cx, cy - r * .35);
        ctx.LineTo(cx + r * .22, cy + r * .18);
        ctx.LineTo(cx + r * .45, cy - r * .05);
        ctx.LineTo(cx + r * .5, cy + r * .2);
        ctx.Stroke();
        // raised center jewel
        ctx.SetSourceRGBA(c.R * 1.4, c.G * 1.4, c.B * 1.4, c.A);
        // The jewel is drawn after the zigzag, so it sits on top of it. Its half-height is .08r
        // and its half-width .05r.
        ctx.MoveTo(cx, cy - r * .08);
        ctx.LineTo(cx + r * .05, cy);
        ctx.LineTo(cx, cy + r * .08);
        ctx.LineTo(cx - r * .05, cy);
        ctx.ClosePath();
        ctx.Fill();
    }
}
