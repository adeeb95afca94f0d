/*
 * Draws a stroked circle with three spokes.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:solar-prism")]
    internal sealed class SolarPrismIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            // Core circle with three radiating spokes.
            ctx.Arc(cx, cy, sz * 0.12, 0, Math.PI * 2);
            ctx.Stroke();
            for (int i = 0; i < 3; i++)
            {
                // Steps of two thirds of pi place the spokes at 0, 120 and 240 degrees, which are
                // right, lower left and upper left with y pointing down. Each spoke starts at
                // radius 0.16, leaving a 0.04 gap past the core's 0.12.
                double angle = i * (Math.PI * 2 / 3);
                ctx.MoveTo(cx + Math.Cos(angle) * sz * 0.16, cy + Math.Sin(angle) * sz * 0.16);
                ctx.LineTo(cx + Math.Cos(angle) * sz * 0.34, cy + Math.Sin(angle) * sz * 0.34);
            }
            ctx.Stroke();
        }
    }
}
