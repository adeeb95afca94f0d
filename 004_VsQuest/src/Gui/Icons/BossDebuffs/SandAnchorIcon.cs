/*
 * Draws the sand anchor icon from strokes only, stroking each shape before the next begins.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:sandanchor")]
    internal sealed class SandAnchorIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            // Vertical shaft with a diamond head and a ring at its foot.
            ctx.MoveTo(cx, cy - sz * 0.35);
            ctx.LineTo(cx, cy + sz * 0.14);
            ctx.Stroke();
            // The diamond spans from 0.38 to 0.22 above center, and the shaft starts at 0.35, so
            // the shaft's top ends inside the head.
            ctx.MoveTo(cx, cy - sz * 0.38);
            ctx.LineTo(cx + sz * 0.06, cy - sz * 0.30);
            ctx.LineTo(cx, cy - sz * 0.22);
            ctx.LineTo(cx - sz * 0.06, cy - sz * 0.30);
            ctx.ClosePath();
            ctx.Stroke();
            // The ring's top lies 0.10 below center and the shaft ends 0.14 below, so the shaft
            // overlaps the ring by 0.04 of the size.
            ctx.Arc(cx, cy + sz * 0.20, sz * 0.10, 0, Math.PI * 2);
            ctx.Stroke();
        }
    }
}
