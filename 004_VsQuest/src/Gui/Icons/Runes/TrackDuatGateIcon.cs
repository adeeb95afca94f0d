/*
 * Draws a gate: two posts joined by an arch, two nested flame shapes inside and a small ring at
 * the foot. Everything is stroked in the context's current colour and line width.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:trackduatgate")]
internal sealed class TrackDuatGateIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx - sz * 0.20, cy - sz * 0.30);
        ctx.LineTo(cx - sz * 0.20, cy + sz * 0.28);
        ctx.Stroke();

        ctx.MoveTo(cx + sz * 0.20, cy - sz * 0.30);
        ctx.LineTo(cx + sz * 0.20, cy + sz * 0.28);
        ctx.Stroke();

        ctx.MoveTo(cx - sz * 0.20, cy - sz * 0.30);
        // Both control points sit at cy - .38 sz, so the arch peaks at cy - .36 sz, which is .06
        // sz above the tops of the posts.
        ctx.CurveTo(cx - sz * 0.20, cy - sz * 0.38, cx + sz * 0.20, cy - sz * 0.38, cx + sz * 0.20, cy - sz * 0.30);
        ctx.Stroke();

        // Two mirrored curves go from the bottom point up to cy - .20 sz and back down, ending
        // where they began. The smaller copy that follows spans cy ± .12 sz.
        ctx.MoveTo(cx, cy + sz * 0.22);
        ctx.CurveTo(cx - sz * 0.14, cy + sz * 0.10, cx - sz * 0.10, cy - sz * 0.10, cx, cy - sz * 0.20);
        ctx.CurveTo(cx + sz * 0.10, cy - sz * 0.10, cx + sz * 0.14, cy + sz * 0.10, cx, cy + sz * 0.22);
        ctx.Stroke();

        ctx.MoveTo(cx, cy + sz * 0.12);
        ctx.CurveTo(cx - sz * 0.06, cy + sz * 0.04, cx - sz * 0.04, cy - sz * 0.06, cx, cy - sz * 0.12);
        ctx.CurveTo(cx + sz * 0.04, cy - sz * 0.06, cx + sz * 0.06, cy + sz * 0.04, cx, cy + sz * 0.12);
        ctx.Stroke();

        ctx.Arc(cx, cy + sz * 0.26, sz * 0.03, 0, Math.PI * 2);
        ctx.Stroke();
    }
}
