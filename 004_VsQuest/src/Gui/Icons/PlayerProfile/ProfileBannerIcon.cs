/*
 * Strokes a banner glyph in round-capped lines: a vertical pole with a short cap bar, a flag
 * outline with a notched fly end hanging from it, and a small cross on the flag.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-banner")]
    internal sealed class ProfileBannerIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = sz * 0.08;

            // The pole sits 0.28·sz left of centre and runs the full sz height, from cy−0.5·sz to
            // cy+0.5·sz.
            double pole = cx - sz * 0.28;
            double poleTop = cy - sz * 0.5;
            double poleBot = cy + sz * 0.5;

            ctx.MoveTo(pole, poleTop);
            ctx.LineTo(pole, poleBot);
            ctx.Stroke();
            ctx.MoveTo(pole - sz * 0.06, poleTop);
            ctx.LineTo(pole + sz * 0.06, poleTop);
            ctx.Stroke();

            // The flag reaches 0.56·sz right of the pole; with sz = 50, topY = cy−22, botY = cy+4
            // and midY = cy−9.
            double flagW = sz * 0.56;
            double topY = poleTop + sz * 0.06;
            double botY = cy + sz * 0.08;
            double midY = (topY + botY) / 2;

            ctx.MoveTo(pole, topY);
            ctx.LineTo(pole + flagW, topY + sz * 0.05);
            // Pulling the middle vertex back to 82% of the width cuts the notch into the fly end.
            ctx.LineTo(pole + flagW * 0.82, midY);
            ctx.LineTo(pole + flagW, botY - sz * 0.05);
            ctx.LineTo(pole, botY);
            ctx.ClosePath();
            ctx.Stroke();

            double fx = pole + flagW * 0.42;
            // fy equals midY; the cross stands at 42% of the flag width, centred 0.02·sz above fy,
            // with all four arms 0.08·sz long, and both bars share one Stroke.
            double fy = (topY + botY) / 2;
            ctx.MoveTo(fx, fy - sz * 0.1);
            ctx.LineTo(fx, fy + sz * 0.06);
            ctx.MoveTo(fx - sz * 0.08, fy - sz * 0.02);
            ctx.LineTo(fx + sz * 0.08, fy - sz * 0.02);
            ctx.Stroke();
        }
    }
}
