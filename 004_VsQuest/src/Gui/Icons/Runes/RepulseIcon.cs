/*
 * Draws a small filled core, six outward arrows and four broken ring arcs. The method never reads
 * color, so everything uses the source colour and line width already on the context.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:repulse")]
internal sealed class RepulseIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.Arc(cx, cy, sz * 0.04, 0, Math.PI * 2);
        ctx.Fill();

        for (int i = 0; i < 6; i++)
        {
            // Spokes sit every 60° starting at 15°, so none is exactly horizontal or vertical.
            // Each runs from .08 sz to .22 sz out from the centre.
            double a = (Math.PI / 3) * i + Math.PI / 12;
            double innerR = sz * 0.08;
            double outerR = sz * 0.22;
            double px = cx + (float)Math.Cos(a) * innerR;
            double py = cy + (float)Math.Sin(a) * innerR;
            double ox = cx + (float)Math.Cos(a) * outerR;
            double oy = cy + (float)Math.Sin(a) * outerR;
            ctx.MoveTo(px, py);
            ctx.LineTo(ox, oy);
            ctx.Stroke();

            double perpA = a + Math.PI / 2;
            double hw = sz * 0.025;
            // The head is a closed kite. From the spoke end it goes to a side point .04 sz further
            // out and .025 sz aside, then to the tip at .06 sz, then to the mirrored side point,
            // and back to the start.
            ctx.MoveTo(ox, oy);
            ctx.LineTo(ox + (float)Math.Cos(a) * sz * 0.04 + (float)Math.Cos(perpA) * hw, oy + (float)Math.Sin(a) * sz * 0.04 + (float)Math.Sin(perpA) * hw);
            ctx.LineTo(ox + (float)Math.Cos(a) * sz * 0.06, oy + (float)Math.Sin(a) * sz * 0.06);
            ctx.LineTo(ox + (float)Math.Cos(a) * sz * 0.04 - (float)Math.Cos(perpA) * hw, oy + (float)Math.Sin(a) * sz * 0.04 - (float)Math.Sin(perpA) * hw);
            ctx.ClosePath();
            ctx.Stroke();
        }

        for (int i = 0; i < 4; i++)
        {
            // Each arc spans 60° and starts at 22.5°, 112.5°, 202.5° or 292.5°, leaving 30° gaps.
            // Stroking each arc on its own means there is no current point, so Arc does not join
            // it to the previous arc with a straight line.
            double a = (Math.PI / 2) * i + Math.PI / 8;
            double waveA = a + Math.PI / 3;
            ctx.Arc(cx, cy, sz * 0.28, a, waveA);
            ctx.Stroke();
        }
    }
}
