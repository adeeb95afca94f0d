/*
 * Strokes a glyph built upward from the bottom: an open-bottomed pedestal on two base lines with
 * an elliptical rim, a thin stem above it, and a pointed rounded outline with a smaller copy
 * nested inside. Line width shrinks at each stage, from 0.1·sz down to 0.04·sz for the stem, then
 * 0.08·sz and 0.06·sz for the two outlines.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-book")]
    internal sealed class ProfileBookIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = sz * 0.1;

            // stemW is half the pedestal width, 0.11·sz, so the block is 0.22·sz wide and 0.5·sz
            // tall.
            double stemH = sz * 0.22;
            double stemW = stemH * 0.5;
            double top = cy - sz * 0.06;
            double bot = cy + sz * 0.44;

            ctx.MoveTo(cx - stemW, bot);
            ctx.LineTo(cx - stemW, top);
            ctx.LineTo(cx + stemW, top);
            ctx.LineTo(cx + stemW, bot);
            ctx.Stroke();

            // The lower base line sits 0.04·sz further down and is slightly shorter, ±1.5·stemW
            // against ±1.6·stemW.
            ctx.MoveTo(cx - stemW * 1.6, bot);
            ctx.LineTo(cx + stemW * 1.6, bot);
            ctx.MoveTo(cx - stemW * 1.5, bot + sz * 0.04);
            ctx.LineTo(cx + stemW * 1.5, bot + sz * 0.04);
            ctx.Stroke();

            // Scaling turns the unit circle into an ellipse stemW wide and 0.035·sz tall; Restore
            // comes before Stroke so the pen is unscaled and the rim's thickness is not squashed.
            ctx.Save();
            ctx.Translate(cx, top);
            ctx.Scale(stemW, sz * 0.035);
            ctx.Arc(0, 0, 1.0, 0, System.Math.PI * 2);
            ctx.Restore();
            ctx.Stroke();

            double stemTop = top - sz * 0.1;
            ctx.LineWidth = sz * 0.04;
            ctx.MoveTo(cx, top - sz * 0.02);
            ctx.LineTo(cx, stemTop);
            ctx.Stroke();

            ctx.LineWidth = sz * 0.08;

            // The outline runs from cupBot, 0.02·sz above the stem top, up 0.22·sz to a point at
            // cupTop; its control points bulge out to cupW near the bottom and pinch in near the
            // top.
            double cupTop = stemTop - sz * 0.24;
            double cupBot = stemTop - sz * 0.02;
            double cupW = sz * 0.12;
            ctx.MoveTo(cx, cupBot);
            ctx.CurveTo(cx - cupW, cupBot + sz * 0.04, cx - cupW * 0.55, cupTop + sz * 0.1, cx, cupTop);
            ctx.CurveTo(cx + cupW * 0.55, cupTop + sz * 0.1, cx + cupW, cupBot + sz * 0.04, cx, cupBot);
            ctx.Stroke();

            ctx.LineWidth = sz * 0.06;

            // The inner copy starts 0.02·sz above cupBot, peaks 0.08·sz below cupTop, and is 55%
            // as wide.
            double tailTop = cupTop + sz * 0.08;
            double tailBot = cupBot - sz * 0.02;
            double tailW = cupW * 0.55;
            ctx.MoveTo(cx, tailBot);
            ctx.CurveTo(cx - tailW, tailBot, cx - tailW * 0.4, tailTop + sz * 0.04, cx, tailTop);
            ctx.CurveTo(cx + tailW * 0.4, tailTop + sz * 0.04, cx + tailW, tailBot, cx, tailBot);
            ctx.Stroke();
        }
    }
}
