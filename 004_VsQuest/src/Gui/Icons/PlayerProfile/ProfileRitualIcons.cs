/*
 * Draws player-profile icons as Cairo vector shapes. Each sealed class carries an IconKey
 * attribute with a string key and overrides DrawColored, which receives a Cairo context, a centre
 * (cx, cy), a size sz and a colour. Every coordinate, radius and line width is a multiple of sz
 * offset from the centre, so one drawing serves any size. Each method builds a path and then
 * strokes or fills it. Because Stroke and Fill clear the path, the next shape starts fresh and an
 * Arc begins without a line joining it to earlier shapes. Source, line width and caps set here are
 * left on the context afterwards, and two classes keep private static helpers for an ellipse
 * outline and a filled star.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile;

[IconKey("vsquest:profile-scroll")]
internal sealed class ProfileScrollIcon : VectorIconBase
{
    /// <summary>
    /// Draws a rolled scroll: two vertical rails capped by an ellipse at each end, with three short
    /// text strokes between the rails.
    /// </summary>
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.09;

        // With sz = 10, h = 5, so the rails sit at cx ± 2.5 and run from cy - 4.2 to cy + 4.2. The
        // end ellipses have rx = 2.5 + 0.7 = 3.2 and ry = 1.3, so they are wider than the rail gap
        // and overhang it.
        double h = sz * 0.5;
        double t = cy - sz * 0.42;
        double b = cy + sz * 0.42;
        double rx = h * 0.5 + sz * 0.07;
        double ry = sz * 0.13;

        ctx.MoveTo(cx - h / 2, t);
        ctx.LineTo(cx - h / 2, b);
        ctx.MoveTo(cx + h / 2, t);
        ctx.LineTo(cx + h / 2, b);
        // Both rails are stroked as one path of two subpaths.
        ctx.Stroke();

        // The text lines sit at cy - 0.16sz, cy and cy + 0.16sz, each spanning ±0.32h (±0.16sz),
        // which keeps them inside the rails at ±0.25sz. All three are collected and stroked once
        // after the loop.
        for (var i = -1; i <= 1; i++)
        {
            double y = cy + i * sz * 0.16;
            ctx.MoveTo(cx - h * 0.32, y);
            ctx.LineTo(cx + h * 0.32, y);
        }
        ctx.Stroke();

        // The ellipses are centred on the rail ends, so each roll covers the ends of both rails.
        DrawEllipseStroke(ctx, cx, t, rx, ry);
        DrawEllipseStroke(ctx, cx, b, rx, ry);
    }

    /// <summary>
    /// Scales a unit circle into an ellipse with half-axes rx and ry. Restore comes before Stroke:
    /// the path is already fixed, and restoring the matrix keeps the pen width from being stretched
    /// by rx horizontally and by ry vertically, which would give a huge, uneven line.
    /// </summary>
    private static void DrawEllipseStroke(Context ctx, double cx, double cy, double rx, double ry)
    {
        ctx.Save();
        ctx.Translate(cx, cy);
        ctx.Scale(rx, ry);
        ctx.Arc(0, 0, 1, 0, Math.PI * 2);
        ctx.Restore();
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-rune")]
internal sealed class ProfileRuneIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Draws a hexagon outline with vertices 0.7sz from the centre, plus a filled centre dot.
        double r = sz * 0.7;
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.12;
        const int points = 6;
        for (var i = 0; i < points; i++)
        {
            // Vertices start straight up, because y grows downward, and step by 60°. For example,
            // i = 0 gives -90°, the top vertex at cy - 0.7sz, and i = 1 gives -30°, the
            // upper-right vertex.
            double angle = -Math.PI / 2 + i * 2 * Math.PI / points;
            double x = cx + Math.Cos(angle) * r;
            double y = cy + Math.Sin(angle) * r;
            if (i == 0) ctx.MoveTo(x, y);
            else ctx.LineTo(x, y);
        }
        // ClosePath joins the sixth vertex back to the first, so the round join also applies there
        // instead of two loose caps.
        ctx.ClosePath();
        ctx.Stroke();

        // The dot has radius 0.18sz; the Stroke above cleared the path, so this arc stands alone.
        ctx.Arc(cx, cy, sz * 0.18, 0, Math.PI * 2);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-sun")]
internal sealed class ProfileSunIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Draws twelve rays 30° apart, each running from rIn to rOut, around a core of radius
        // 0.22sz. The rays start at 0.28sz, leaving a 0.06sz gap around the core.
        const int rays = 12;
        double rOut = sz * 0.72;
        double rIn = sz * 0.28;
        double rayW = sz * 0.07;
        double core = sz * 0.22;

        ctx.LineCap = LineCap.Round;
        ctx.LineWidth = rayW;
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);

        for (var i = 0; i < rays; i++)
        {
            double angle = i * 2 * Math.PI / rays;
            double x0 = cx + Math.Cos(angle) * rIn;
            double y0 = cy + Math.Sin(angle) * rIn;
            double x1 = cx + Math.Cos(angle) * rOut;
            double y1 = cy + Math.Sin(angle) * rOut;
            ctx.MoveTo(x0, y0);
            ctx.LineTo(x1, y1);
            ctx.Stroke();
        }

        // The gradient runs from white at the centre to the icon colour at the core's edge, both
        // at the input alpha. The using declaration disposes it when the method returns, after
        // Fill has consumed it.
        using var halo = new RadialGradient(cx, cy, 0, cx, cy, core);
        halo.AddColorStop(0, new Color(1, 1, 1, color.A));
        halo.AddColorStop(1, new Color(color.R, color.G, color.B, color.A));
        // This replaces the flat colour source, so the rays above keep their solid colour.
        ctx.SetSource(halo);
        ctx.Arc(cx, cy, core, 0, Math.PI * 2);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-seal-medal")]
internal sealed class ProfileSealMedalIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Draws a medal: two notched ribbons hanging below a ring, with a five-point star filled
        // inside the ring.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.1;

        // The face centre is 0.12sz above cy. The ribbons start at faceY + 0.6·faceR; for sz = 10
        // that is cy - 1.2 + 2.52 = cy + 1.32, which lies inside the ring, so the ring stroke
        // covers their upper ends.
        double faceY = cy - sz * 0.12;
        double faceR = sz * 0.42;
        // Each ribbon runs down and out to (±0.26sz, cy + 0.62sz), then back up and in to
        // (±0.02sz, cy + 0.46sz), forming a V-shaped tail.
        ctx.MoveTo(cx - sz * 0.18, faceY + faceR * 0.6);
        ctx.LineTo(cx - sz * 0.26, cy + sz * 0.62);
        ctx.LineTo(cx - sz * 0.02, cy + sz * 0.46);
        ctx.MoveTo(cx + sz * 0.18, faceY + faceR * 0.6);
        ctx.LineTo(cx + sz * 0.26, cy + sz * 0.62);
        ctx.LineTo(cx + sz * 0.02, cy + sz * 0.46);
        ctx.Stroke();

        ctx.Arc(cx, faceY, faceR, 0, Math.PI * 2);
        ctx.Stroke();

        // The star tips reach 0.62 of the face radius, which leaves a gap inside the ring stroke.
        DrawStar(ctx, cx, faceY, faceR * 0.62, color);
    }

    /// <summary>
    /// Builds a ten-vertex path that alternates between the outer radius r and an inner radius of
    /// 0.42r, 36° apart starting at the top, and fills it. The helper sets its own source from
    /// color, so the caller's source does not matter.
    /// </summary>
    private static void DrawStar(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        const int pts = 5;
        const int n = pts * 2;
        for (var i = 0; i < n; i++)
        {
            // For example, i = 0 gives -90° at radius r, the top tip, and i = 1 gives -54° at
            // 0.42r, the notch between the top and upper-right tips.
            double a = i * Math.PI / pts - Math.PI / 2;
            double rr = i % 2 == 0 ? r : r * 0.42;
            double x = cx + Math.Cos(a) * rr;
            double y = cy + Math.Sin(a) * rr;
            if (i == 0) ctx.MoveTo(x, y);
            else ctx.LineTo(x, y);
        }
        ctx.ClosePath();
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-oath-seal")]
internal sealed class ProfileOathSealIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        // The shield has its peak at top and shoulders 0.12sz lower at ±0.48sz. Straight sides run
        // down to cy + 0.05sz, then two Béziers meet at the bottom point, cy + 0.52sz.
        double w = sz * 0.48;
        double top = cy - sz * 0.45;
        double bottom = cy + sz * 0.52;

        ctx.MoveTo(cx, top);
        ctx.LineTo(cx + w, top + sz * 0.12);
        ctx.LineTo(cx + w, cy + sz * 0.05);
        // The second control point equals the end point, so the curve's final direction comes from
        // the first control point and the halves meet in a sharp tip.
        ctx.CurveTo(cx + w, cy + sz * 0.42, cx, bottom, cx, bottom);
        ctx.CurveTo(cx, bottom, cx - w, cy + sz * 0.42, cx - w, cy + sz * 0.05);
        ctx.LineTo(cx - w, top + sz * 0.12);
        ctx.ClosePath();
        // FillPreserve keeps the path, so the Stroke below draws the outline along the same shield
        // path in the darker colour and width set before it.
        ctx.FillPreserve();

        // The outline uses 75% of each colour channel and keeps the input alpha.
        ctx.SetSourceRGBA(color.R * 0.75, color.G * 0.75, color.B * 0.75, color.A);
        ctx.LineWidth = sz * 0.07;
        ctx.Stroke();
        // Draws a cross of a 0.3sz vertical bar and a 0.24sz horizontal bar centred on (cx, cy),
        // in a much darker tint. The width is set after the path is built, which works because
        // Cairo reads it only at Stroke.
        ctx.SetSourceRGBA(color.R * 0.25, color.G * 0.27, color.B * 0.3, color.A);
        ctx.MoveTo(cx, cy - sz * 0.15); ctx.LineTo(cx, cy + sz * 0.15);
        ctx.MoveTo(cx - sz * 0.12, cy); ctx.LineTo(cx + sz * 0.12, cy);
        ctx.LineWidth = sz * 0.06;
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-eye")]
internal sealed class ProfileEyeIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.1;
        // The almond outline is two cubic Béziers between (cx ± 0.62sz, cy). With both control
        // points offset by h, each curve reaches only 3/4 of that at its middle, about 0.315sz.
        double a = sz * 0.62;
        double h = sz * 0.42;
        ctx.MoveTo(cx - a, cy);
        ctx.CurveTo(cx - a * 0.4, cy - h, cx + a * 0.4, cy - h, cx + a, cy);
        ctx.CurveTo(cx + a * 0.4, cy + h, cx - a * 0.4, cy + h, cx - a, cy);
        ctx.ClosePath();
        ctx.Stroke();
        // Draws an iris ring of radius 0.2sz, stroked, and then a pupil of radius 0.08sz, filled.
        ctx.Arc(cx, cy, sz * 0.2, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.Arc(cx, cy, sz * 0.08, 0, Math.PI * 2);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-lock")]
internal sealed class ProfileLockIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        // The shackle is a thick arc of radius 0.5sz around cy - 0.3sz. Cairo draws from π
        // increasing to 2π, which is the upper half in this y-down space, so its ends land on the
        // body's top edge at by.
        ctx.LineWidth = sz * 0.35;
        ctx.Arc(cx, cy - sz * 0.3, sz * 0.5, Math.PI, 0);
        ctx.Stroke();
        // The body is 1.1sz wide and 0.8sz tall and reaches down to cy + 0.5sz; sz = 10 gives x
        // from cx - 5.5 to cx + 5.5.
        double bw = sz * 1.1; double bh = sz * 0.8;
        double bx = cx - bw / 2; double by = cy - sz * 0.3;
        ArcanumGuiTheme.FillRoundedRect(ctx, bx, by, bw, bh, sz * 0.15, new RGBA(color.R, color.G, color.B, color.A));
        // The keyhole uses a fixed near-black colour with the input alpha, so it stays dark for
        // any colour passed in. It is a circle at 35% of the body height plus a slot extending
        // 0.3sz below the circle's centre.
        ctx.SetSourceRGBA(0.08, 0.08, 0.1, color.A);
        ctx.Arc(cx, by + bh * 0.35, sz * 0.15, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Rectangle(cx - sz * 0.06, by + bh * 0.35, sz * 0.12, sz * 0.3);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-flame")]
internal sealed class ProfileFlameIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Draws a stroked outer teardrop from the base at cy + 0.55sz to the tip at cy - 0.65sz,
        // then a smaller inner teardrop filled at 55% alpha.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.08;
        ctx.MoveTo(cx, cy + sz * 0.55);
        ctx.CurveTo(cx + sz * 0.45, cy + sz * 0.45, cx + sz * 0.55, cy - sz * 0.05, cx, cy - sz * 0.65);
        ctx.CurveTo(cx - sz * 0.55, cy - sz * 0.05, cx - sz * 0.45, cy + sz * 0.45, cx, cy + sz * 0.55);
        ctx.ClosePath();
        ctx.Stroke();
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.55);
        ctx.MoveTo(cx, cy + sz * 0.35);
        ctx.CurveTo(cx + sz * 0.25, cy + sz * 0.25, cx + sz * 0.3, cy, cx, cy - sz * 0.35);
        ctx.CurveTo(cx - sz * 0.3, cy, cx - sz * 0.25, cy + sz * 0.25, cx, cy + sz * 0.35);
        ctx.ClosePath();
        ctx.Fill();
        // The core's colour is fixed and ignores the RGB of color; only its alpha is taken, scaled
        // to 85%.
        ctx.SetSourceRGBA(0.95, 0.82, 0.45, color.A * 0.85);
        ctx.Arc(cx, cy - sz * 0.05, sz * 0.12, 0, Math.PI * 2);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-hand")]
internal sealed class ProfileHandIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // The palm is a rounded rectangle 0.6sz wide, running from cy - 0.1sz to cy + 0.4sz.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ArcanumGuiTheme.FillRoundedRect(ctx, cx - sz * 0.3, cy - sz * 0.1, sz * 0.6, sz * 0.5, sz * 0.1,
            color);
        double fw = sz * 0.1;
        double fh = sz * 0.4;
        // Draws four fingers 0.1sz wide and spaced 0.17sz apart, with left edges at -0.25, -0.08,
        // 0.09 and 0.26 times sz. Each runs from cy - 0.45sz to cy - 0.05sz and overlaps the palm
        // top by 0.05sz, so no gap shows.
        for (var i = 0; i < 4; i++)
        {
            double fx = cx - sz * 0.25 + i * sz * 0.17;
            ctx.Rectangle(fx, cy - sz * 0.45, fw, fh);
            ctx.Fill();
        }
        // The thumb is a block from cx - 0.45sz to cx - 0.3sz, touching the palm's left edge.
        ctx.Rectangle(cx - sz * 0.45, cy - sz * 0.05, sz * 0.15, sz * 0.25);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-star")]
internal sealed class ProfileStarIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Uses the same ten-vertex construction as the medal star, with tips at distance sz and
        // notches at 0.42sz. For sz = 10 the top tip is at (cx, cy - 10).
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        const int points = 5;
        const int n = points * 2;
        for (var i = 0; i < n; i++)
        {
            double angle = i * Math.PI / points - Math.PI / 2;
            double r = i % 2 == 0 ? sz : sz * 0.42;
            double x = cx + Math.Cos(angle) * r;
            double y = cy + Math.Sin(angle) * r;
            if (i == 0) ctx.MoveTo(x, y);
            else ctx.LineTo(x, y);
        }
        ctx.ClosePath();
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-hourglass")]
internal sealed class ProfileHourglassIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.09;
        // The caps sit at cy ± 0.45sz and are 2w = 0.72sz wide. A diagonal runs from each cap
        // corner to the neck at (cx, cy), so the glass lines cross there.
        double top = cy - sz * 0.45;
        double bottom = cy + sz * 0.45;
        double neck = cy;
        double w = sz * 0.36;
        ctx.MoveTo(cx - w, top); ctx.LineTo(cx + w, top);
        ctx.MoveTo(cx - w, bottom); ctx.LineTo(cx + w, bottom);
        ctx.Stroke();
        ctx.MoveTo(cx - w, top);
        ctx.LineTo(cx, neck);
        ctx.LineTo(cx - w, bottom);
        ctx.MoveTo(cx + w, top);
        ctx.LineTo(cx, neck);
        ctx.LineTo(cx + w, bottom);
        ctx.Stroke();
        // The sand pile is a triangle on the bottom cap, 0.74 of the frame width and 0.02sz above
        // the cap, peaking at cy + 0.14sz.
        ctx.MoveTo(cx - w * 0.74, bottom - sz * 0.02);
        ctx.LineTo(cx + w * 0.74, bottom - sz * 0.02);
        ctx.LineTo(cx, cy + sz * 0.14);
        ctx.ClosePath();
        ctx.Fill();
        // The falling stream is a 0.04sz-wide bar from the neck down to cy + 0.18sz, overlapping
        // the top of the pile.
        ctx.MoveTo(cx - sz * 0.02, cy);
        ctx.LineTo(cx + sz * 0.02, cy);
        ctx.LineTo(cx + sz * 0.02, cy + sz * 0.18);
        ctx.LineTo(cx - sz * 0.02, cy + sz * 0.18);
        ctx.ClosePath();
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-skull")]
internal sealed class ProfileSkullIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.09;
        // The cranium is an upper half arc of radius 0.44sz around cy - 0.14sz. The path then runs
        // down the right side, curves in to the jaw at ±0.28sz, crosses the jaw bottom at cy +
        // 0.38sz and mirrors back up. ClosePath joins it to the arc's start.
        ctx.Arc(cx, cy - sz * 0.14, sz * 0.44, Math.PI, Math.PI * 2);
        ctx.LineTo(cx + sz * 0.44, cy + sz * 0.08);
        ctx.CurveTo(cx + sz * 0.44, cy + sz * 0.2, cx + sz * 0.3, cy + sz * 0.2, cx + sz * 0.28, cy + sz * 0.24);
        ctx.LineTo(cx + sz * 0.28, cy + sz * 0.38);
        ctx.LineTo(cx - sz * 0.28, cy + sz * 0.38);
        ctx.LineTo(cx - sz * 0.28, cy + sz * 0.24);
        ctx.CurveTo(cx - sz * 0.3, cy + sz * 0.2, cx - sz * 0.44, cy + sz * 0.2, cx - sz * 0.44, cy + sz * 0.08);
        ctx.ClosePath();
        ctx.Stroke();
        // The eye sockets have radius 0.12sz and sit at ±0.18sz; each is filled on its own path.
        ctx.Arc(cx - sz * 0.18, cy - sz * 0.12, sz * 0.12, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.18, cy - sz * 0.12, sz * 0.12, 0, Math.PI * 2);
        ctx.Fill();
        // The nose is a triangle with its apex at cy + 0.02sz and its base at cy + 0.16sz.
        ctx.MoveTo(cx, cy + sz * 0.02);
        ctx.LineTo(cx - sz * 0.06, cy + sz * 0.16);
        ctx.LineTo(cx + sz * 0.06, cy + sz * 0.16);
        ctx.ClosePath();
        ctx.Fill();
        // Three tooth dividers run from cy + 0.24sz to the jaw bottom, at cx and cx ± 0.14sz, and
        // are stroked together.
        ctx.MoveTo(cx, cy + sz * 0.24);
        ctx.LineTo(cx, cy + sz * 0.38);
        ctx.MoveTo(cx - sz * 0.14, cy + sz * 0.24);
        ctx.LineTo(cx - sz * 0.14, cy + sz * 0.38);
        ctx.MoveTo(cx + sz * 0.14, cy + sz * 0.24);
        ctx.LineTo(cx + sz * 0.14, cy + sz * 0.38);
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-fire-skull")]
internal sealed class ProfileFireSkullIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;
        ctx.LineWidth = sz * 0.08;

        // Draws flames at half the input alpha: a centre teardrop from cy - 0.55sz to cy - 0.22sz
        // and two mirrored side wisps at ±0.28sz.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.5);
        ctx.MoveTo(cx, cy - sz * 0.55);
        ctx.CurveTo(cx + sz * 0.12, cy - sz * 0.4, cx + sz * 0.08, cy - sz * 0.28, cx, cy - sz * 0.22);
        ctx.CurveTo(cx - sz * 0.08, cy - sz * 0.28, cx - sz * 0.12, cy - sz * 0.4, cx, cy - sz * 0.55);
        ctx.ClosePath();
        ctx.Fill();
        ctx.MoveTo(cx - sz * 0.28, cy - sz * 0.4);
        ctx.CurveTo(cx - sz * 0.38, cy - sz * 0.28, cx - sz * 0.32, cy - sz * 0.18, cx - sz * 0.22, cy - sz * 0.15);
        ctx.CurveTo(cx - sz * 0.26, cy - sz * 0.25, cx - sz * 0.3, cy - sz * 0.32, cx - sz * 0.28, cy - sz * 0.4);
        ctx.ClosePath();
        ctx.Fill();
        ctx.MoveTo(cx + sz * 0.28, cy - sz * 0.4);
        ctx.CurveTo(cx + sz * 0.38, cy - sz * 0.28, cx + sz * 0.32, cy - sz * 0.18, cx + sz * 0.22, cy - sz * 0.15);
        ctx.CurveTo(cx + sz * 0.26, cy - sz * 0.25, cx + sz * 0.3, cy - sz * 0.32, cx + sz * 0.28, cy - sz * 0.4);
        ctx.ClosePath();
        ctx.Fill();

        // Switches back to full alpha for a smaller skull built like the plain skull icon, with
        // radius 0.38sz around cy - 0.1sz. Its crown at cy - 0.48sz lies below the centre flame's
        // tip.
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = sz * 0.09;
        ctx.Arc(cx, cy - sz * 0.1, sz * 0.38, Math.PI, Math.PI * 2);
        ctx.LineTo(cx + sz * 0.38, cy + sz * 0.1);
        ctx.CurveTo(cx + sz * 0.38, cy + sz * 0.2, cx + sz * 0.26, cy + sz * 0.2, cx + sz * 0.24, cy + sz * 0.24);
        ctx.LineTo(cx + sz * 0.24, cy + sz * 0.36);
        ctx.LineTo(cx - sz * 0.24, cy + sz * 0.36);
        ctx.LineTo(cx - sz * 0.24, cy + sz * 0.24);
        ctx.CurveTo(cx - sz * 0.26, cy + sz * 0.2, cx - sz * 0.38, cy + sz * 0.2, cx - sz * 0.38, cy + sz * 0.1);
        ctx.ClosePath();
        ctx.Stroke();
        ctx.Arc(cx - sz * 0.15, cy - sz * 0.08, sz * 0.1, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.15, cy - sz * 0.08, sz * 0.1, 0, Math.PI * 2);
        ctx.Fill();
        ctx.MoveTo(cx, cy + sz * 0.04);
        ctx.LineTo(cx - sz * 0.05, cy + sz * 0.16);
        ctx.LineTo(cx + sz * 0.05, cy + sz * 0.16);
        ctx.ClosePath();
        ctx.Fill();
        ctx.MoveTo(cx, cy + sz * 0.22);
        ctx.LineTo(cx, cy + sz * 0.36);
        ctx.MoveTo(cx - sz * 0.12, cy + sz * 0.22);
        ctx.LineTo(cx - sz * 0.12, cy + sz * 0.36);
        ctx.MoveTo(cx + sz * 0.12, cy + sz * 0.22);
        ctx.LineTo(cx + sz * 0.12, cy + sz * 0.36);
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-people")]
internal sealed class ProfilePeopleIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        // Draws two figures, the left one larger: heads of radius 0.18sz and 0.15sz at (±0.18sz,
        // cy - 0.15sz).
        ctx.Arc(cx - sz * 0.18, cy - sz * 0.15, sz * 0.18, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.18, cy - sz * 0.15, sz * 0.15, 0, Math.PI * 2);
        ctx.Fill();
        // Each shoulder is an upper half arc; Fill closes it with the straight chord, giving a
        // dome whose flat edge lies on cy + 0.35sz.
        ctx.Arc(cx - sz * 0.18, cy + sz * 0.35, sz * 0.25, Math.PI, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.18, cy + sz * 0.35, sz * 0.22, Math.PI, Math.PI * 2);
        ctx.Fill();
    }
}

[IconKey("vsquest:profile-pickaxe")]
internal sealed class ProfilePickaxeIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        // The handle is a 0.15sz-wide diagonal from lower left to upper right through the centre.
        ctx.LineWidth = sz * 0.15;
        ctx.MoveTo(cx - sz * 0.3, cy + sz * 0.5);
        ctx.LineTo(cx + sz * 0.3, cy - sz * 0.5);
        ctx.Stroke();
        ctx.LineWidth = sz * 0.18;
        // The head is an arc of radius 0.5sz around cy - 0.35sz, from 207° to 333°, converted to
        // radians. This span is symmetric about 270°, straight up, so its top is at cy - 0.85sz
        // and its ends drop to about cy - 0.58sz.
        ctx.Arc(cx, cy - sz * 0.35, sz * 0.5, 207 * Math.PI / 180, 333 * Math.PI / 180);
        ctx.Stroke();
    }
}

[IconKey("vsquest:profile-pin")]
internal sealed class ProfilePinIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        // Draws a filled head of radius 0.3sz around cy - 0.3sz. A filled triangle, 0.3sz wide at
        // cy - 0.1sz inside the head, tapers to a point at cy + 0.5sz.
        ctx.Arc(cx, cy - sz * 0.3, sz * 0.3, 0, Math.PI * 2);
        ctx.Fill();
        ctx.MoveTo(cx - sz * 0.15, cy - sz * 0.1);
        ctx.LineTo(cx + sz * 0.15, cy - sz * 0.1);
        ctx.LineTo(cx, cy + sz * 0.5);
        ctx.ClosePath();
        ctx.Fill();
    }
}
