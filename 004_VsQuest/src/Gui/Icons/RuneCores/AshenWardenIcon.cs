/*
 * Paints a shield emblem centred on (cx, cy) and scaled by r in five layers, each drawn over the
 * ones before: a faint halo disc, the shield outline with a faint face fill, a cross, a bright
 * centre diamond and two rivets. Each layer gets its own colour by scaling the RGB channels and
 * alpha of c.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores;

[IconKey("vsquest:rune-core-wardenshield")]
internal sealed class AshenWardenIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
    {
        double ln = r * .06;
        ctx.LineWidth = ln;
        // outer faint halo
        ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * .2);
        ctx.Arc(cx, cy, r * .92, 0, Math.PI * 2);
        ctx.Fill();
        // shield body path: flat top, straight sides, round bottom
        ctx.SetSourceRGBA(c.R * 1.1, c.G * 1.1, c.B * 1.1, c.A * .9);
        // With r = 10, hw = 5 and top = 7, the flat top edge lies at cy - 4.2, the straight sides
        // run down to cy + 1.4, and the two curves meet at the bottom point (cx, cy + 7).
        double hw = r * .5, top = r * .7;
        ctx.MoveTo(cx - hw, cy - top * .6);
        ctx.LineTo(cx + hw, cy - top * .6);
        ctx.LineTo(cx + hw, cy + top * .2);
        ctx.CurveTo(cx + hw * .8, cy + top * .7, cx + hw * .3, cy + top, cx,
            cy + top);
        ctx.CurveTo(cx - hw * .3, cy + top, cx - hw * .8, cy + top * .7,
            cx - hw, cy + top * .2);
        ctx.ClosePath();
        // StrokePreserve keeps the shield path, so the following Fill can tint the same outline
        // without building it again.
        ctx.StrokePreserve();
        // lighter inner fill on the shield face
        ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * .12);
        ctx.Fill();
        // inner rune-cross (vertical + horizontal stroke only)
        ctx.SetSourceRGBA(c.R * 1.2, c.G * 1.2, c.B * 1.2, c.A * .8);
        ctx.MoveTo(cx, cy - top * .6);
        ctx.LineTo(cx, cy + top);
        ctx.Stroke();
        ctx.MoveTo(cx - hw * .7, cy - top * .1);
        ctx.LineTo(cx + hw * .7, cy - top * .1);
        ctx.Stroke();
        // center brighter diamond
        ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.35, c.B * 1.35, c.A);
        // The diamond centre sits a quarter of top above cy (cy - 1.75 for r = 10), so with its
        // half-height of .08r it stays just above the crossbar at cy - 0.7.
        double cd = cy - top * .25;
        ctx.MoveTo(cx, cd - r * .08);
        ctx.LineTo(cx + r * .06, cd);
        ctx.LineTo(cx, cd + r * .08);
        ctx.LineTo(cx - r * .06, cd);
        ctx.ClosePath();
        ctx.Fill();
        // corner rivets
        ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * .7);
        // Each rivet sits at 80% of the half-width from the centre line and just below the top
        // edge (cy - top * .45, where the top edge is at cy - top * .6).
        ctx.Arc(cx - hw * .8, cy - top * .45, r * .03, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + hw * .8, cy - top * .45, r * .03, 0, Math.PI * 2);
        ctx.Fill();
    }
}
