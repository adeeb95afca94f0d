/*
 * Paints a rune-core glyph in layers: a faint aura, an outer hexagon and a fainter inner one, a
 * translucent band with a curved top edge across the bottom, three spiral arms turning out from
 * the centre, a bright disc with eight rays at upper right, dots along each arm and a central dot.
 * Every color is the given tint with scaled channels and alpha. The arms and their dots use the
 * same angle and radius formula, so changing arms, the 2.8π sweep or the radius ramp in one loop
 * but not the other separates the dots from the arms.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores
{
    [IconKey("vsquest:rune-core-sandswarm")]
    internal sealed class SandSwarmIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
        {
            // Aura
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.10);
            ctx.Arc(cx, cy, r * 0.80, 0, System.Math.PI * 2);
            ctx.Fill();

            // Outer containment hexagon
            ctx.SetSourceRGBA(c.R * 1.2, c.G * 1.1, c.B * 0.85, c.A * 0.9);
            ctx.LineWidth = r * 0.06;
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            // Vertices start at −π/2, straight up in y-down space, and step 60°, giving a point-up
            // hexagon with circumradius 0.78·r; ClosePath adds the sixth edge.
            for (int i = 0; i < 6; i++)
            {
                double a0 = -Math.PI / 2 + i * Math.PI * 2 / 6;
                double x0 = cx + Math.Cos(a0) * r * 0.78;
                double y0 = cy + Math.Sin(a0) * r * 0.78;
                if (i == 0) ctx.MoveTo(x0, y0);
                else ctx.LineTo(x0, y0);
            }
            ctx.ClosePath();
            ctx.Stroke();

            // Inner swarm outline (smaller polygon echo)
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.18);
            // The inner hexagon keeps the width, caps and joins set above and only changes color,
            // to 18% of the given alpha, with circumradius 0.62·r.
            for (int i = 0; i < 6; i++)
            {
                double a0 = -Math.PI / 2 + i * Math.PI * 2 / 6;
                double x0 = cx + Math.Cos(a0) * r * 0.62;
                double y0 = cy + Math.Sin(a0) * r * 0.62;
                if (i == 0) ctx.MoveTo(x0, y0);
                else ctx.LineTo(x0, y0);
            }
            ctx.ClosePath();
            ctx.Stroke();

            // Storm silhouette at bottom
            ctx.SetSourceRGBA(c.R * 1.1, c.G * 1.05, c.B, c.A * 0.55);
            // The band runs from (cx−0.62·r, cy+0.32·r) to (cx+0.58·r, cy+0.12·r), closes along
            // cy+0.58·r and is filled at 55% alpha.
            ctx.MoveTo(cx - r * 0.62, cy + r * 0.32);
            ctx.CurveTo(cx - r * 0.30, cy + r * 0.02, cx + r * 0.12, cy + r * 0.42, cx + r * 0.58, cy + r * 0.12);
            ctx.LineTo(cx + r * 0.58, cy + r * 0.58);
            ctx.LineTo(cx - r * 0.62, cy + r * 0.58);
            ctx.ClosePath();
            ctx.Fill();
            ctx.SetSourceRGBA(c.R * 1.25, c.G * 1.15, c.B * 0.9, c.A * 0.8);
            ctx.LineWidth = r * 0.035;
            // Same coordinates as the band's top edge; keep the two in step or the brighter line
            // will drift off the fill.
            ctx.MoveTo(cx - r * 0.62, cy + r * 0.32);
            ctx.CurveTo(cx - r * 0.30, cy + r * 0.02, cx + r * 0.12, cy + r * 0.42, cx + r * 0.58, cy + r * 0.12);
            ctx.Stroke();

            // Orbiting spiral arms
            ctx.SetSourceRGBA(c.R * 1.3, c.G * 1.2, c.B * 0.9, c.A * 0.85);
            ctx.LineWidth = r * 0.035;
            ctx.LineCap = LineCap.Round;
            // Each arm is a 33-point polyline, s = 0 to 32 inclusive; the three arm offsets are
            // 0°, 120° and 240°.
            int arms = 3;
            int steps = 32;
            for (int j = 0; j < arms; j++)
            {
                double armOffset = j * Math.PI * 2 / arms;
                for (int s = 0; s <= steps; s++)
                {
                    double t = (double)s / steps;
                    // t goes from 0 to 1, turning the angle through 2.8π and growing the radius
                    // linearly from 0.08·r to 0.6·r; at t = 0.5 on the first arm, angle = 1.4π and
                    // radius = 0.34·r.
                    double angle = armOffset + t * Math.PI * 2.8;
                    double rad = (0.08 + t * 0.52) * r;
                    double x = cx + Math.Cos(angle) * rad;
                    double y = cy + Math.Sin(angle) * rad;
                    if (s == 0) ctx.MoveTo(x, y);
                    else ctx.LineTo(x, y);
                }
                ctx.Stroke();
            }

            // Panoptic eye
            double eyeX = cx + r * 0.28;
            // The disc of radius 0.1·r sits at (cx+0.28·r, cy−0.28·r), with rays from 0.14·r to
            // 0.2·r; drawn after the arms, it covers any arm passing beneath it.
            double eyeY = cy - r * 0.28;
            ctx.SetSourceRGBA(c.R * 1.45, c.G * 1.35, c.B * 1.0, c.A * 0.95);
            ctx.Arc(eyeX, eyeY, r * 0.10, 0, System.Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.25, c.B * 0.9, c.A * 0.5);
            ctx.LineWidth = r * 0.02;
            for (int i = 0; i < 8; i++)
            {
                double a0 = i * Math.PI / 4;
                ctx.MoveTo(eyeX + Math.Cos(a0) * r * 0.14, eyeY + Math.Sin(a0) * r * 0.14);
                ctx.LineTo(eyeX + Math.Cos(a0) * r * 0.20, eyeY + Math.Sin(a0) * r * 0.20);
                ctx.Stroke();
            }

            // Dots traveling along the spiral arms (grains in motion)
            ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.25, c.B * 0.85, c.A * 0.9);
            // Dots sit at t = p/6 for p = 1 to 6, on the spiral that the arm polylines trace;
            // their radius shrinks from about 0.050·r at p = 1 to 0.032·r at the outer end.
            for (int j = 0; j < arms; j++)
            {
                double armOffset = j * Math.PI * 2 / arms;
                for (int p = 1; p <= 6; p++)
                {
                    double t = (double)p / 6;
                    double angle = armOffset + t * Math.PI * 2.8;
                    double rad = (0.08 + t * 0.52) * r;
                    double x = cx + Math.Cos(angle) * rad;
                    double y = cy + Math.Sin(angle) * rad;
                    ctx.Arc(x, y, r * (0.032 + 0.022 * (1.0 - t)), 0, System.Math.PI * 2);
                    ctx.Fill();
                }
            }

            // Central axle dot
            ctx.SetSourceRGBA(c.R * 1.45, c.G * 1.35, c.B * 0.95, c.A);
            // The 0.09·r radius covers the arm starts at 0.08·r from centre, and drawing it last
            // puts it over them.
            ctx.Arc(cx, cy, r * 0.09, 0, System.Math.PI * 2);
            ctx.Fill();
        }
    }
}
