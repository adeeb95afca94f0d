/*
 * Paints a rune-core glyph over a faint aura: a bright disc with eight short rays above and right
 * of centre, a filled band whose top edge is one Bézier curve, a brighter stroke retracing that
 * edge, and two small flecks near the curve's right end. Colors are the given tint with scaled
 * channels and alpha.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores
{
    [IconKey("vsquest:rune-core-sandstorm")]
    internal sealed class SandStormIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
        {
            // Aura
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.10);
            ctx.Arc(cx, cy, r * 0.80, 0, System.Math.PI * 2);
            ctx.Fill();

            // Sun orb sitting above the storm band
            double sunX = cx + r * 0.12;
            // The sun sits at (cx+0.12·r, cy−0.22·r), which is 6 right and 11 up for r = 50.
            double sunY = cy - r * 0.22;
            ctx.SetSourceRGBA(c.R * 1.4, c.G * 1.3, c.B * 0.85, c.A * 0.9);
            ctx.Arc(sunX, sunY, r * 0.12, 0, System.Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.25, c.B * 0.8, c.A * 0.6);
            ctx.LineWidth = r * 0.02;
            // Rays run from 0.16·r to 0.22·r, leaving a 0.04·r gap outside the 0.12·r disc; i·π/4
            // spaces the eight rays 45° apart, starting from the right.
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                ctx.MoveTo(sunX + Math.Cos(angle) * r * 0.16, sunY + Math.Sin(angle) * r * 0.16);
                ctx.LineTo(sunX + Math.Cos(angle) * r * 0.22, sunY + Math.Sin(angle) * r * 0.22);
                ctx.Stroke();
            }

            // Dune / cloud bank silhouette
            ctx.SetSourceRGBA(c.R * 1.1, c.G * 1.05, c.B, c.A * 0.85);
            // The top edge goes from (cx−0.62·r, cy+0.3·r) to (cx+0.58·r, cy+0.12·r); the path
            // then drops to cy+0.5·r and closes along the bottom, so the fill lies below the
            // curve.
            ctx.MoveTo(cx - r * 0.62, cy + r * 0.30);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.02, cx + r * 0.12, cy + r * 0.42, cx + r * 0.58, cy + r * 0.12);
            ctx.LineTo(cx + r * 0.58, cy + r * 0.50);
            ctx.LineTo(cx - r * 0.62, cy + r * 0.50);
            ctx.ClosePath();
            ctx.Fill();

            // Storm edge highlight
            ctx.SetSourceRGBA(c.R * 1.25, c.G * 1.15, c.B * 0.9, c.A * 0.95);
            ctx.LineWidth = r * 0.04;
            // These coordinates repeat the band's edge exactly; changing one curve without the
            // other moves the highlight off the fill.
            ctx.MoveTo(cx - r * 0.62, cy + r * 0.30);
            ctx.CurveTo(cx - r * 0.32, cy + r * 0.02, cx + r * 0.12, cy + r * 0.42, cx + r * 0.58, cy + r * 0.12);
            ctx.Stroke();

            // Swirl flecks above dune
            ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.25, c.B * 0.85, c.A * 0.8);
            // The flecks at (cx+0.48·r, cy+0.05·r) and (cx+0.58·r, cy−0.02·r) sit just above the
            // curve's right end at cy+0.12·r; each is filled on its own, so no line joins them.
            ctx.Arc(cx + r * 0.48, cy + r * 0.05, r * 0.025, 0, System.Math.PI * 2);
            ctx.Fill();
            ctx.Arc(cx + r * 0.58, cy - r * 0.02, r * 0.018, 0, System.Math.PI * 2);
            ctx.Fill();
        }
    }
}
