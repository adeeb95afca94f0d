/*
 * Paints an ankh-shaped rune-core glyph over a faint aura: a closed loop, a crossbar, a stem with
 * a foot bar, a bright dot in the loop and a small chevron at each crossbar end. All colors derive
 * from the given tint by scaled channels and alpha.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores
{
    [IconKey("vsquest:rune-core-ankh")]
    internal sealed class RuneCoreAnkhIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
        {
            // Aura
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.10);
            ctx.Arc(cx, cy, r * 0.80, 0, System.Math.PI * 2);
            ctx.Fill();

            // Ankh silhouette
            ctx.SetSourceRGBA(c.R * 1.25, c.G * 1.1, c.B * 0.85, c.A * 0.9);
            // Round caps and joins set here also apply to every later stroke, including the
            // thinner chevrons.
            ctx.LineWidth = r * 0.06;
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // For r = 50 these give stemH = 14, loopW = 9, loopY = cy−16, barY = cy−1 and footY =
            // cy+22.5.
            double stemH = r * 0.28;
            double loopW = r * 0.18;
            double loopY = cy - r * 0.32;
            double barY = cy - r * 0.02;
            double footY = cy + r * 0.45;

            // Loop
            ctx.MoveTo(cx, loopY - stemH * 0.6);
            // The loop runs from loopY−0.6·stemH to loopY+0.5·stemH, cy−24.4 to cy−9 for r = 50,
            // as two Béziers mirrored about cx.
            ctx.CurveTo(cx + loopW, loopY - stemH * 0.3, cx + loopW, loopY + stemH * 0.2, cx, loopY + stemH * 0.5);
            ctx.CurveTo(cx - loopW, loopY + stemH * 0.2, cx - loopW, loopY - stemH * 0.3, cx, loopY - stemH * 0.6);
            ctx.ClosePath();
            ctx.Stroke();

            // Crossbar
            ctx.MoveTo(cx - r * 0.28, barY);
            ctx.LineTo(cx + r * 0.28, barY);
            ctx.Stroke();

            // Stem and foot
            ctx.MoveTo(cx, loopY - stemH * 0.6);
            // The stem starts at the loop's top rather than its bottom, so it is drawn straight
            // through the loop and the crossbar down to the foot.
            ctx.LineTo(cx, footY);
            ctx.Stroke();
            ctx.MoveTo(cx - r * 0.18, footY);
            ctx.LineTo(cx + r * 0.18, footY);
            ctx.Stroke();

            // Eye dot on loop
            ctx.SetSourceRGBA(c.R * 1.45, c.G * 1.3, c.B * 0.9, c.A);
            // The dot sits on the stem line at loopY, inside the loop, with factors up to 1.45 so
            // it reads brighter than the outline.
            ctx.Arc(cx, loopY, r * 0.045, 0, System.Math.PI * 2);
            ctx.Fill();

            // Wing glyphs at the crossbar ends
            ctx.SetSourceRGBA(c.R * 1.15, c.G * 1.05, c.B, c.A * 0.8);
            // Each chevron starts 0.06·r above the bar end, turns at a tip 0.06·r inward and
            // 0.02·r below the bar, and ends 0.06·r below the bar end.
            ctx.LineWidth = r * 0.03;
            ctx.MoveTo(cx - r * 0.28, barY - r * 0.06);
            ctx.LineTo(cx - r * 0.22, barY + r * 0.02);
            ctx.LineTo(cx - r * 0.28, barY + r * 0.06);
            ctx.Stroke();
            ctx.MoveTo(cx + r * 0.28, barY - r * 0.06);
            ctx.LineTo(cx + r * 0.22, barY + r * 0.02);
            ctx.LineTo(cx + r * 0.28, barY + r * 0.06);
            ctx.Stroke();
        }
    }
}
