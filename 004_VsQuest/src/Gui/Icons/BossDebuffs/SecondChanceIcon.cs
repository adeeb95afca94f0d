/*
 * Draws a stroked outline in which the two open arcs and the chevron together form a heart shape.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:secondchance")]
    internal sealed class SecondChanceIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            // Two arcs above a downward chevron.
            ctx.Arc(cx - sz * 0.14, cy - sz * 0.06, sz * 0.16, Math.PI * 0.8, Math.PI * 2.2);
            ctx.Stroke();
            ctx.Arc(cx + sz * 0.14, cy - sz * 0.06, sz * 0.16, Math.PI * 0.8, Math.PI * 2.2);
            ctx.Stroke();
            // The chevron's ends, 0.28 to either side and 0.02 below center, lie near the outer
            // ends of the arcs. Each arc runs from 0.8 pi to 2.2 pi and is centered on the top of
            // its circle.
            ctx.MoveTo(cx - sz * 0.28, cy + sz * 0.02);
            ctx.LineTo(cx, cy + sz * 0.30);
            ctx.LineTo(cx + sz * 0.28, cy + sz * 0.02);
            ctx.Stroke();
        }
    }
}
