/*
 * Draws a balance scale with Cairo, sized by sz around (cx, cy). It has a post, a beam, a foot and
 * a pivot dot, plus two hanging pans, each a translucent cup on two thin chains.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-scale")]
    internal sealed class ProfileScaleIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The line width has a floor of 1, so small icons keep a visible stroke; sz = 10 gives
            // 0.8, which is raised to 1.0.
            ctx.LineWidth = Math.Max(1.0, sz * 0.08);
            ctx.LineCap = LineCap.Round;
            ctx.MoveTo(cx, cy - sz * 0.55);
            ctx.LineTo(cx, cy + sz * 0.5);
            ctx.Stroke();
            ctx.MoveTo(cx - sz * 0.7, cy - sz * 0.3);
            ctx.LineTo(cx + sz * 0.7, cy - sz * 0.3);
            ctx.Stroke();
            // Butt caps end the foot exactly at cx ± 0.25sz, whereas round caps would extend it by
            // half the line width at each end.
            ctx.LineCap = LineCap.Butt;
            ctx.MoveTo(cx - sz * 0.25, cy + sz * 0.5);
            ctx.LineTo(cx + sz * 0.25, cy + sz * 0.5);
            ctx.Stroke();
            ctx.Arc(cx, cy - sz * 0.55, sz * 0.08, 0, Math.PI * 2);
            ctx.Fill();

            // Each pan is a cup-shaped Bézier below its rim at cy - 0.1sz, filled at 70% alpha.
            // Its chains are drawn at full alpha with a thinner width (floor 0.5) from each rim
            // corner up to the beam at cy - 0.3sz.
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.7);
            double lx = cx - sz * 0.5, ly = cy - sz * 0.1;
            ctx.MoveTo(lx - sz * 0.2, ly);
            ctx.CurveTo(lx - sz * 0.2, ly + sz * 0.25, lx + sz * 0.2, ly + sz * 0.25, lx + sz * 0.2, ly);
            ctx.ClosePath();
            ctx.Fill();
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineWidth = Math.Max(0.5, sz * 0.04);
            ctx.MoveTo(lx - sz * 0.2, ly); ctx.LineTo(lx - sz * 0.2, cy - sz * 0.3);
            ctx.Stroke();
            ctx.MoveTo(lx + sz * 0.2, ly); ctx.LineTo(lx + sz * 0.2, cy - sz * 0.3);
            ctx.Stroke();

            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.7);
            double rx = cx + sz * 0.5, ry = cy - sz * 0.1;
            ctx.MoveTo(rx - sz * 0.2, ry);
            ctx.CurveTo(rx - sz * 0.2, ry + sz * 0.25, rx + sz * 0.2, ry + sz * 0.25, rx + sz * 0.2, ry);
            ctx.ClosePath();
            ctx.Fill();
            // The right chains reuse the thinner width set for the left pan.
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.MoveTo(rx - sz * 0.2, ry); ctx.LineTo(rx - sz * 0.2, cy - sz * 0.3);
            ctx.Stroke();
            ctx.MoveTo(rx + sz * 0.2, ry); ctx.LineTo(rx + sz * 0.2, cy - sz * 0.3);
            ctx.Stroke();
        }
    }
}
