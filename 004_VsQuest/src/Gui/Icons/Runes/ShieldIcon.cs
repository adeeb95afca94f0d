/*
 * Draws a pointed shield outline with three shrinking bars, a vertical spine and two dots, in the
 * context's current colour and line width.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:shield")]
internal sealed class ShieldIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx, cy - sz * 0.28);
        ctx.LineTo(cx + sz * 0.18, cy - sz * 0.18);
        ctx.LineTo(cx + sz * 0.18, cy + sz * 0.10);
        ctx.LineTo(cx, cy + sz * 0.24);
        ctx.LineTo(cx - sz * 0.18, cy + sz * 0.10);
        ctx.LineTo(cx - sz * 0.18, cy - sz * 0.18);
        ctx.ClosePath();
        ctx.Stroke();

        for (int i = 0; i < 3; i++)
        {
            double y = cy - sz * 0.10 + i * sz * 0.10;
            // The width factor falls by .15 per bar. The bars at cy - .10, cy and cy + .10 sz get
            // half-widths of .14, .119 and .098 sz.
            double w = sz * 0.14 * (1 - i * 0.15f);
            ctx.MoveTo(cx - w, y);
            ctx.LineTo(cx + w, y);
            ctx.Stroke();
        }

        ctx.MoveTo(cx, cy - sz * 0.24);
        ctx.LineTo(cx, cy + sz * 0.20);
        ctx.Stroke();

        // Both dots sit on the spine, between the bars.
        ctx.Arc(cx, cy - sz * 0.08, sz * 0.02, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx, cy + sz * 0.04, sz * 0.02, 0, Math.PI * 2);
        ctx.Fill();
    }
}
