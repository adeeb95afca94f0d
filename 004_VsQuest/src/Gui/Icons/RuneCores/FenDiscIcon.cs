/*
 * Paints a rune-core glyph in layers: a faint aura, a tinted disc with a brighter rim, five dark
 * studs, an eye outline with a dark pupil and vertical slit, and a thin arc above the eye. Every
 * color is the given one with channels scaled by fixed factors, so the glyph follows one tint;
 * factors above 1 brighten, and since Cairo clamps components at 1, channels already near full
 * stay full.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores
{
    [IconKey("vsquest:rune-core-fendisc")]
    internal sealed class FenDiscIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
        {
            // Aura
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.10);
            // The aura's 0.8·r radius leaves a ring 0.22·r wide outside the 0.58·r body.
            ctx.Arc(cx, cy, r * 0.80, 0, System.Math.PI * 2);
            ctx.Fill();

            // Disc body
            ctx.SetSourceRGBA(c.R * 1.2, c.G * 1.1, c.B * 0.9, c.A * 0.85);
            ctx.Arc(cx, cy, r * 0.58, 0, System.Math.PI * 2);
            ctx.Fill();

            // Rim
            ctx.SetSourceRGBA(c.R * 1.4, c.G * 1.25, c.B * 0.95, c.A);
            // The rim restrokes the body's own circle, so half its width lies inside the body edge
            // and half outside.
            ctx.LineWidth = r * 0.05;
            ctx.Arc(cx, cy, r * 0.58, 0, System.Math.PI * 2);
            ctx.Stroke();

            // Studs around the face
            ctx.SetSourceRGBA(c.R * 0.5, c.G * 0.42, c.B * 0.28, c.A * 0.95);
            (double X, double Y)[] studs =
            {
                (-0.32, 0.35),
                (-0.32, 0.0),
                (0.0, -0.4),
                (0.32, 0.0),
                (0.32, 0.35)
            };
            // Stud offsets are in units of r: two pairs at x = ±0.32·r, on the centre line and
            // 0.35·r below it, plus one 0.4·r above centre, so r = 20 puts the top stud at (cx,
            // cy−8); filling inside the loop clears the path, so no line joins one stud to the
            // next.
            for (int i = 0; i < studs.Length; i++)
            {
                double sx = cx + studs[i].X * r;
                double sy = cy + studs[i].Y * r;
                ctx.Arc(sx, sy, r * 0.07, 0, System.Math.PI * 2);
                ctx.Fill();
            }

            // Eye outline
            ctx.SetSourceRGBA(c.R * 1.35, c.G * 1.2, c.B * 0.9, c.A);
            // Two mirrored Béziers between (cx∓0.24·r, cy) with control points 0.2·r off the
            // centre line form a lens peaking 0.15·r above and below it.
            ctx.LineWidth = r * 0.045;
            ctx.MoveTo(cx - r * 0.24, cy);
            ctx.CurveTo(cx - r * 0.12, cy - r * 0.20, cx + r * 0.12, cy - r * 0.20, cx + r * 0.24, cy);
            ctx.CurveTo(cx + r * 0.12, cy + r * 0.20, cx - r * 0.12, cy + r * 0.20, cx - r * 0.24, cy);
            ctx.ClosePath();
            ctx.Stroke();

            // Pupil
            ctx.SetSourceRGBA(c.R * 0.35, c.G * 0.28, c.B * 0.2, c.A);
            // The pupil's channel factors below 1 darken it, and the slit below is darker still;
            // the slit reaches 0.14·r each way, past the 0.09·r pupil but inside the eye's 0.15·r
            // peak.
            ctx.Arc(cx, cy, r * 0.09, 0, System.Math.PI * 2);
            ctx.Fill();

            // Pupil slit
            ctx.SetSourceRGBA(c.R * 0.25, c.G * 0.18, c.B * 0.12, c.A);
            ctx.LineWidth = r * 0.03;
            ctx.MoveTo(cx, cy - r * 0.14);
            ctx.LineTo(cx, cy + r * 0.14);
            ctx.Stroke();

            // Brow arc
            ctx.SetSourceRGBA(c.R * 1.25, c.G * 1.1, c.B * 0.85, c.A * 0.7);
            // The arc spans ±0.18·r at cy−0.24·r and rises to cy−0.30·r at its middle, just above
            // the eye outline.
            ctx.LineWidth = r * 0.025;
            ctx.MoveTo(cx - r * 0.18, cy - r * 0.24);
            ctx.CurveTo(cx - r * 0.08, cy - r * 0.32, cx + r * 0.08, cy - r * 0.32, cx + r * 0.18, cy - r * 0.24);
            ctx.Stroke();
        }
    }
}
