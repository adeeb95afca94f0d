/*
 * Draws a ring-and-spokes icon from two circles and eight short radial lines.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:nekhar-phalanx")]
    internal sealed class NekharPhalanxIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            // Concentric ring around a central dot.
            ctx.Arc(cx, cy, sz * 0.10, 0, Math.PI * 2);
            // Stroking here clears the path; without it, the next Arc would add a connecting line
            // from the inner circle's end point.
            ctx.Stroke();
            ctx.Arc(cx, cy, sz * 0.28, 0, Math.PI * 2);
            ctx.Stroke();
            // Radial spokes pointing outward from the outer ring.
            for (int i = 0; i < 8; i++)
            {
                // A step of a quarter of pi gives eight spokes 45 degrees apart, each running from
                // radius 0.28 to 0.36. All the spokes build one path and are stroked together
                // below.
                double angle = i * (Math.PI / 4);
                ctx.MoveTo(
                    cx + Math.Cos(angle) * sz * 0.28,
                    cy + Math.Sin(angle) * sz * 0.28);
                ctx.LineTo(
                    cx + Math.Cos(angle) * sz * 0.36,
                    cy + Math.Sin(angle) * sz * 0.36);
            }
            ctx.Stroke();
        }
    }
}
