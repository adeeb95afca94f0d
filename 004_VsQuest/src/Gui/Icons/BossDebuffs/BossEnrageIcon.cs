/*
 * Draws one icon: an eye outline made of two mirrored curves, a slanted stroke above it, and a
 * solid dot at the centre.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossenrage")]
internal sealed class BossEnrageIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        var width = sz * 0.30;
        var height = sz * 0.12;

        // Eye-shaped outline suggesting fury.
        ctx.MoveTo(cx - width, cy);
        // The control points sit at ±0.5·width and 0.12·sz off the centre line. The upper lid
        // therefore bulges 0.75 × 0.12 = 0.09·sz at its midpoint, and the lower curve mirrors it.
        ctx.CurveTo(cx - (width * 0.5), cy - height, cx + (width * 0.5), cy - height, cx + width, cy);
        ctx.CurveTo(cx + (width * 0.5), cy + height, cx - (width * 0.5), cy + height, cx - width, cy);
        ctx.ClosePath();
        ctx.Stroke();

        // Angled claw mark.
        ctx.MoveTo(cx - (sz * 0.22), cy - (sz * 0.22));
        ctx.LineTo(cx + (sz * 0.18), cy - (sz * 0.10));
        ctx.Stroke();

        // Pupil-like center dot.
        ctx.Arc(cx, cy, sz * 0.05, 0, 2 * Math.PI);
        // Filling rather than stroking makes the 0.05·sz pupil solid.
        ctx.Fill();
    }
}
