using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

/// <summary>
/// "VOID ZONE": a ring of arc dashes around an inward spiral and a void
/// center, readable as a rift or threshold circle at a glance.
/// </summary>
[IconKey("vsquest:voidzone")]
internal sealed class VoidZoneIcon : VectorIconBase
{
    /// <summary>
    /// Tint unused; everything draws in the current context colour.
    /// </summary>
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Eight arc dashes forming an outer rift ring.
        for (int i = 0; i < 8; i++)
        {
            double start = i * (Math.PI / 4);
            // Each dash covers 0.2π of a π/4 step, so 80% is drawn and 20% left as a gap.
            double end = start + Math.PI * 0.2;
            ctx.Arc(cx, cy, sz * 0.28, start, end);
            ctx.Stroke();
        }

        // Inner spiral tracing the rift's mouth.
        int n = 30;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / n;
            // With n = 30 and t < 1 the spiral covers just under 1.5 turns and its radius just
            // under 0.20·sz.
            double a = t * Math.PI * 2 * 1.5;
            double r = t * sz * 0.20;
            double px = cx + Math.Cos(a) * r;
            double py = cy + Math.Sin(a) * r;
            // MoveTo on the first point stops Cairo joining the spiral to any leftover current
            // point.
            if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
        }
        ctx.Stroke();

        // Filled void center.
        ctx.Arc(cx, cy, sz * 0.05, 0, Math.PI * 2);
        ctx.Fill();
    }
}
