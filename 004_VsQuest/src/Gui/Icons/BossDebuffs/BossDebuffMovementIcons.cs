/*
 * Draws four movement icons from stroked lines and circles scaled by sz about (cx, cy). They are a
 * streak with a right-pointing arrowhead and trailing speed lines, two circles joined by a short
 * bar, and two downward arrows of different length and width. Each separate mark ends in its own
 * Stroke, which clears the path so the next MoveTo or Arc starts unconnected.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossdash")]
internal sealed class BossDashIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Horizontal streak with forward chevrons.
        ctx.MoveTo(cx - (sz * 0.25), cy);
        // The streak stops at +0.15·sz, while the arrowhead tip is at +0.28·sz and its arms start
        // at +0.05·sz. The shaft therefore ends inside the head, not at its point.
        ctx.LineTo(cx + (sz * 0.15), cy);
        ctx.Stroke();

        ctx.MoveTo(cx + (sz * 0.05), cy - (sz * 0.13));
        ctx.LineTo(cx + (sz * 0.28), cy);
        ctx.LineTo(cx + (sz * 0.05), cy + (sz * 0.13));
        ctx.Stroke();

        // Short parallel speed lines behind the chevrons.
        ctx.MoveTo(cx - (sz * 0.30), cy - (sz * 0.10));
        ctx.LineTo(cx - (sz * 0.14), cy - (sz * 0.10));
        ctx.Stroke();

        // The lower speed line is shifted 0.02·sz further left than the upper one, which staggers
        // the pair.
        ctx.MoveTo(cx - (sz * 0.32), cy + (sz * 0.10));
        ctx.LineTo(cx - (sz * 0.16), cy + (sz * 0.10));
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossgrab")]
internal sealed class BossGrabIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Two small circles gripping toward the center.
        ctx.Arc(cx - (sz * 0.14), cy, sz * 0.12, 0, 2 * Math.PI);
        ctx.Stroke();

        // Stroking the first circle before this Arc matters. If a current point were still set,
        // Cairo would add a straight line from the end of the first circle to the start of this
        // one.
        ctx.Arc(cx + (sz * 0.14), cy, sz * 0.12, 0, 2 * Math.PI);
        ctx.Stroke();

        // Connecting line between the two points.
        ctx.MoveTo(cx - (sz * 0.02), cy);
        // The bar spans x −0.02·sz to +0.02·sz. Circles of radius 0.12·sz centred at ±0.14·sz
        // reach exactly ±0.02·sz, so the bar touches both.
        ctx.LineTo(cx + (sz * 0.02), cy);
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossgravity")]
internal sealed class BossGravityIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Vertical line pointing down with a chevron at the bottom.
        ctx.MoveTo(cx, cy - (sz * 0.28));
        // This is the same shape as the slam arrow below, but with a longer shaft from 0.28·sz
        // above to 0.18·sz below centre and a narrower head at ±0.10·sz.
        ctx.LineTo(cx, cy + (sz * 0.18));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.10), cy + (sz * 0.08));
        ctx.LineTo(cx, cy + (sz * 0.22));
        ctx.LineTo(cx + (sz * 0.10), cy + (sz * 0.08));
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossgroundslam")]
internal sealed class BossGroundSlamIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Short vertical line ending in a downward chevron.
        ctx.MoveTo(cx, cy - (sz * 0.20));
        // The shaft stops at +0.14·sz, between the ends of the chevron arms at +0.06·sz and the
        // tip at +0.20·sz.
        ctx.LineTo(cx, cy + (sz * 0.14));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.12), cy + (sz * 0.06));
        ctx.LineTo(cx, cy + (sz * 0.20));
        ctx.LineTo(cx + (sz * 0.12), cy + (sz * 0.06));
        ctx.Stroke();
    }
}
