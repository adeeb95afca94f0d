/*
 * Draws a crosshair in the context's current colour: an outer ring, four ticks and a small centre
 * ring.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:trackboss")]
internal sealed class TrackBossIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.Arc(cx, cy, sz * 0.22, 0, Math.PI * 2);
        ctx.Stroke();

        // Each tick runs from .10 sz to .28 sz out from the centre, crossing the .22 sz ring and
        // leaving a gap around the .05 sz inner ring.
        ctx.MoveTo(cx - sz * 0.28, cy);
        ctx.LineTo(cx - sz * 0.10, cy);
        ctx.Stroke();
        ctx.MoveTo(cx + sz * 0.10, cy);
        ctx.LineTo(cx + sz * 0.28, cy);
        ctx.Stroke();
        ctx.MoveTo(cx, cy - sz * 0.28);
        ctx.LineTo(cx, cy - sz * 0.10);
        ctx.Stroke();
        ctx.MoveTo(cx, cy + sz * 0.10);
        ctx.LineTo(cx, cy + sz * 0.28);
        ctx.Stroke();

        ctx.Arc(cx, cy, sz * 0.05, 0, Math.PI * 2);
        ctx.Stroke();
    }
}
