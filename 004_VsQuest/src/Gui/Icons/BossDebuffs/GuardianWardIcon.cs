/*
 * Draws a six-pointed star outline from two equilateral triangles inscribed in a circle of radius
 * 0.32 times the icon size. The second triangle is turned by a third of pi, so its corners fall
 * midway between those of the first.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:guardianward")]
    internal sealed class GuardianWardIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            double R = sz * 0.32;
            for (int side = 0; side < 3; side++)
            {
                // Cairo's y axis points down, so side 0 starts at minus half pi, the top point
                // (cx, cy - R), and ends one third of a turn further on. Each edge is stroked on
                // its own.
                double a1 = side * 2 * Math.PI / 3 - Math.PI / 2;
                double a2 = a1 + 2 * Math.PI / 3;
                double ax = cx + Math.Cos(a1) * R;
                double ay = cy + Math.Sin(a1) * R;
                double bx = cx + Math.Cos(a2) * R;
                double by = cy + Math.Sin(a2) * R;
                ctx.MoveTo(ax, ay);
                ctx.LineTo(bx, by);
                ctx.Stroke();
            }
            for (int side = 0; side < 3; side++)
            {
                double a1 = side * 2 * Math.PI / 3 - Math.PI / 2 + Math.PI / 3;
                double a2 = a1 + 2 * Math.PI / 3;
                double ax = cx + Math.Cos(a1) * R;
                double ay = cy + Math.Sin(a1) * R;
                double bx = cx + Math.Cos(a2) * R;
                double by = cy + Math.Sin(a2) * R;
                ctx.MoveTo(ax, ay);
                ctx.LineTo(bx, by);
                ctx.Stroke();
            }
        }
    }
}
