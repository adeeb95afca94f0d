/*
 * Draws an eye: two mirrored curves between cx ± .28 sz form the lens, and a ring of radius .06 sz
 * forms the iris.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:tracktrial")]
internal sealed class TrackTrialIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx - sz * 0.28, cy);
        // With its control points at cy - .18 sz, the upper curve peaks at cy - .135 sz. The lower
        // curve mirrors it.
        ctx.CurveTo(cx - sz * 0.14, cy - sz * 0.18, cx + sz * 0.14, cy - sz * 0.18, cx + sz * 0.28, cy);
        ctx.CurveTo(cx + sz * 0.14, cy + sz * 0.18, cx - sz * 0.14, cy + sz * 0.18, cx - sz * 0.28, cy);
        ctx.Stroke();

        ctx.Arc(cx, cy, sz * 0.06, 0, Math.PI * 2);
        ctx.Stroke();
    }
}
