/*
 * Draws four profile icons as Cairo vector paths: a trophy, a tombstone, an upright sword and a
 * downward sword. Each class is registered under an icon key and overrides DrawColored. Each one
 * places its shape relative to the centre (cx, cy) and scales every length by sz. Only
 * ProfileSwordIcon wraps its drawing in Save/Restore. The others leave the context's source
 * colour, caps, joins and line width changed after they return.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile;

[IconKey("vsquest:profile-trophy")]
internal sealed class ProfileTrophyIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.08;

        // Cup outline: the rim spans ±0.3 sz at 0.4 sz above centre, and the sides taper to ±0.26
        // sz. A Bézier then forms the rounded bowl bottom back to the left side. With sz = 100 the
        // rim runs from cx-30 to cx+30 at cy-40.
        ctx.MoveTo(cx - sz * 0.3, cy - sz * 0.4);
        ctx.LineTo(cx + sz * 0.3, cy - sz * 0.4);
        ctx.LineTo(cx + sz * 0.26, cy - sz * 0.12);
        ctx.CurveTo(cx + sz * 0.26, cy + sz * 0.12, cx - sz * 0.26, cy + sz * 0.12, cx - sz * 0.26, cy - sz * 0.12);
        ctx.ClosePath();
        ctx.Stroke();
        // Each handle is stroked on its own. Because the previous Stroke cleared the path, Arc
        // starts a fresh subpath instead of joining the cup with a line. From π/2 to 3π/2 the arc
        // passes through π, giving the left half circle.
        ctx.Arc(cx - sz * 0.3, cy - sz * 0.24, sz * 0.16, System.Math.PI / 2, 3 * System.Math.PI / 2);
        ctx.Stroke();
        // From 3π/2 to 5π/2 the arc passes through angle 0, giving the mirrored right half circle.
        ctx.Arc(cx + sz * 0.3, cy - sz * 0.24, sz * 0.16, 3 * System.Math.PI / 2, 5 * System.Math.PI / 2);
        ctx.Stroke();

        // Filled star inside the bowl. It uses the same colour, so it reads as a solid shape
        // within the stroked outline.
        DrawStar(ctx, cx, cy - sz * 0.22, sz * 0.14, color);

        // Stem, then the base line, then a shorter plinth line at the stem's lower end.
        ctx.MoveTo(cx, cy + sz * 0.12);
        ctx.LineTo(cx, cy + sz * 0.3);
        ctx.Stroke();
        ctx.MoveTo(cx - sz * 0.22, cy + sz * 0.42);
        ctx.LineTo(cx + sz * 0.22, cy + sz * 0.42);
        ctx.Stroke();
        ctx.MoveTo(cx - sz * 0.12, cy + sz * 0.3);
        ctx.LineTo(cx + sz * 0.12, cy + sz * 0.3);
        ctx.Stroke();
    }

    /// <summary>
    /// Builds a closed ten-vertex path that alternates between outer radius r and inner radius 0.42
    /// r in 36° steps. The offset of -π/2 puts vertex 0 straight up in y-down space. Vertex 1 sits
    /// at -54° on the inner radius.
    /// </summary>
    private static void DrawStar(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        const int points = 5;
        const int steps = points * 2;
        for (int i = 0; i < steps; i++)
        {
            double ang = i * System.Math.PI / points - System.Math.PI / 2;
            double rr = (i % 2 == 0) ? r : r * 0.42;
            double x = cx + System.Math.Cos(ang) * rr;
            double y = cy + System.Math.Sin(ang) * rr;
            if (i == 0) ctx.MoveTo(x, y);
            else ctx.LineTo(x, y);
        }
        ctx.ClosePath();
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-tombstone")]
internal sealed class ProfileTombstoneIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.09;
        // The arch radius equals half the body width, so its top lands exactly on headTop. With sz
        // = 100: w = 72, half = 36, headTop = cy-48, arcCY = cy-12.
        double w = sz * 0.72;
        double half = w / 2;
        double headTop = cy - sz * 0.48;
        double arcR = half;
        double arcCY = headTop + arcR;
        double bodyBottom = cy + sz * 0.28;
        double baseY = cy + sz * 0.38;
        double baseW = w * 1.35;

        ctx.MoveTo(cx - half, bodyBottom);
        ctx.LineTo(cx - half, arcCY);
        // The current point already equals the arc's start at (cx - half, arcCY), so no extra
        // segment is added. The arc sweeps over the top to the right side.
        ctx.Arc(cx, arcCY, arcR, System.Math.PI, 2 * System.Math.PI);
        ctx.LineTo(cx + half, bodyBottom);
        ctx.Stroke();

        // One Stroke covers three subpaths: the base line and two short upward ticks at its ends.
        // The base is 1.35 times the body width.
        ctx.MoveTo(cx - baseW / 2, baseY);
        ctx.LineTo(cx + baseW / 2, baseY);
        ctx.MoveTo(cx - baseW / 2, baseY);
        ctx.LineTo(cx - baseW / 2, baseY - sz * 0.06);
        ctx.MoveTo(cx + baseW / 2, baseY);
        ctx.LineTo(cx + baseW / 2, baseY - sz * 0.06);
        ctx.Stroke();

        double crossTop = arcCY - arcR * 0.35;
        double crossBot = bodyBottom - sz * 0.04;
        double crossHalf = arcR * 0.48;
        // The crossbar sits 38% of the way down the upright. With sz = 100: crossTop = cy-24.6,
        // crossBot = cy+24, crossY ≈ cy-6.1.
        double crossY = crossTop + (crossBot - crossTop) * 0.38;
        ctx.MoveTo(cx, crossTop);
        ctx.LineTo(cx, crossBot);
        ctx.MoveTo(cx - crossHalf, crossY);
        ctx.LineTo(cx + crossHalf, crossY);
        ctx.Stroke();

        // Zigzag just under the base, dipping up to 7% of sz below it and symmetric about cx.
        double cracks = baseY + sz * 0.02;
        ctx.MoveTo(cx - baseW * 0.5, cracks);
        ctx.LineTo(cx - baseW * 0.3, cracks + sz * 0.06);
        ctx.LineTo(cx - baseW * 0.15, cracks + sz * 0.01);
        ctx.LineTo(cx, cracks + sz * 0.07);
        ctx.LineTo(cx + baseW * 0.15, cracks + sz * 0.01);
        ctx.LineTo(cx + baseW * 0.3, cracks + sz * 0.06);
        ctx.LineTo(cx + baseW * 0.5, cracks);
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-sword")]
internal sealed class ProfileSwordIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Translating the origin to the centre lets the path use plain offsets. Restore then
        // undoes the translation and the colour and line settings.
        ctx.Save();
        ctx.Translate(cx, cy);
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.09;
        // Blade outline: the point is at -0.62 sz, the shoulders at -0.42 sz, and the blade is
        // 0.17 sz wide down to 0.14 sz.
        ctx.MoveTo(0, -sz * 0.62);
        ctx.LineTo(sz * 0.085, -sz * 0.42);
        ctx.LineTo(sz * 0.085, sz * 0.14);
        ctx.LineTo(-sz * 0.085, sz * 0.14);
        ctx.LineTo(-sz * 0.085, -sz * 0.42);
        ctx.ClosePath();
        ctx.Stroke();
        ctx.MoveTo(0, -sz * 0.4);
        ctx.LineTo(0, sz * 0.08);
        ctx.Stroke();
        ctx.MoveTo(-sz * 0.34, sz * 0.18);
        ctx.LineTo(sz * 0.34, sz * 0.18);
        ctx.Stroke();

        ctx.MoveTo(0, sz * 0.18);
        ctx.LineTo(0, sz * 0.5);
        ctx.Stroke();
        // Pommel ring of radius 0.08 sz centred at 0.56 sz. Its top at 0.48 sz overlaps the grip's
        // end.
        ctx.Arc(0, sz * 0.56, sz * 0.08, 0, 2 * System.Math.PI);
        ctx.Stroke();

        ctx.Restore();
    }
}

[IconKey("vsquest:profile-sword-down")]
internal sealed class ProfileSwordDownIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double blade = sz * 0.13;
        double tip = cy - sz * 0.6;
        double bladeTop = cy - sz * 0.5;
        double bladeBot = cy - sz * 0.2;
        double guardY = cy - sz * 0.18;
        double guardHalf = sz * 0.28;
        double gripTop = cy - sz * 0.1;
        double gripBot = cy + sz * 0.55;

        // The first fill is the widest shape, peaking at ±blade just below the guard and narrowing
        // to a point at gripBot. Later fills paint over it, so this drawing order matters.
        ctx.MoveTo(cx - blade * 0.35, gripTop);
        ctx.LineTo(cx - blade, guardY + sz * 0.1);
        ctx.LineTo(cx, gripBot);
        ctx.LineTo(cx + blade, guardY + sz * 0.1);
        ctx.LineTo(cx + blade * 0.35, gripTop);
        ctx.ClosePath();
        ctx.Fill();

        // Each darker tone scales R, G and B by slightly different factors and keeps alpha
        // unchanged.
        ctx.SetSourceRGBA(color.R * 0.75, color.G * 0.78, color.B * 0.82, color.A);
        ctx.MoveTo(cx, gripTop);
        ctx.LineTo(cx, gripBot);
        ctx.LineWidth = sz * 0.02;
        ctx.Stroke();

        ctx.SetSourceRGBA(color.R * 0.55, color.G * 0.58, color.B * 0.62, color.A);
        ctx.MoveTo(cx - guardHalf, guardY);
        ctx.LineTo(cx + guardHalf, guardY);
        ctx.LineWidth = sz * 0.09;
        ctx.Stroke();
        ctx.SetSourceRGBA(color.R * 0.45, color.G * 0.48, color.B * 0.52, color.A);
        // Fill clears the path, so the second knob starts without a line back to the first.
        ctx.Arc(cx - guardHalf, guardY, sz * 0.055, 0, 2 * System.Math.PI);
        ctx.Fill();
        ctx.Arc(cx + guardHalf, guardY, sz * 0.055, 0, 2 * System.Math.PI);
        ctx.Fill();

        ctx.SetSourceRGBA(color.R * 0.35, color.G * 0.3, color.B * 0.25, color.A);
        ctx.MoveTo(cx - blade * 0.55, bladeBot);
        ctx.LineTo(cx - blade * 0.45, bladeTop);
        ctx.LineTo(cx + blade * 0.45, bladeTop);
        ctx.LineTo(cx + blade * 0.55, bladeBot);
        ctx.ClosePath();
        ctx.Fill();
        ctx.SetSourceRGBA(color.R * 0.2, color.G * 0.17, color.B * 0.14, color.A);
        ctx.LineWidth = sz * 0.015;
        // Three bands at 1/4, 1/2 and 3/4 of the way from bladeBot toward bladeTop. With sz = 100
        // they fall at cy-27.5, cy-35 and cy-42.5.
        for (int i = 1; i <= 3; i++)
        {
            double y = bladeBot - (bladeBot - bladeTop) * (i / 4.0);
            ctx.MoveTo(cx - blade * 0.4, y);
            ctx.LineTo(cx + blade * 0.4, y);
            ctx.Stroke();
        }

        ctx.SetSourceRGBA(color.R * 0.55, color.G * 0.58, color.B * 0.62, color.A);
        // Disc of radius 0.07 sz at tip, drawn last so it sits on top.
        ctx.Arc(cx, tip, sz * 0.07, 0, 2 * System.Math.PI);
        ctx.Fill();
    }
}
