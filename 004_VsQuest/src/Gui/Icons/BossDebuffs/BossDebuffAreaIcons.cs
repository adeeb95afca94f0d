/*
 * Draws two icons as open strokes scaled by sz around (cx, cy): a pair of stacked S-shaped curves,
 * and an upward arrow rising from a small ring. Each mark is stroked separately, so Cairo does not
 * join one shape to the next.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossdesertwindgust")]
internal sealed class BossDesertWindGustIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx - (sz * 0.26), cy - (sz * 0.12));
        // The control points sit alternately below and above the line, so the cubic bends into an
        // S. The second curve repeats it 0.20·sz lower.
        ctx.CurveTo(cx - (sz * 0.10), cy + (sz * 0.12), cx + (sz * 0.10), cy - (sz * 0.12), cx + (sz * 0.26), cy + (sz * 0.12));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.26), cy + (sz * 0.08));
        ctx.CurveTo(cx - (sz * 0.10), cy + (sz * 0.32), cx + (sz * 0.10), cy + (sz * 0.08), cx + (sz * 0.26), cy + (sz * 0.32));
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossgrowthritual")]
internal sealed class BossGrowthRitualIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx, cy + (sz * 0.20));
        ctx.LineTo(cx, cy - (sz * 0.18));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.10), cy - (sz * 0.08));
        ctx.LineTo(cx, cy - (sz * 0.22));
        ctx.LineTo(cx + (sz * 0.10), cy - (sz * 0.08));
        ctx.Stroke();

        // The ring is centred on the stem's lower end at cy + 0.20·sz. The Stroke before it clears
        // the current point, so Arc does not add a line from the arrow tip.
        ctx.Arc(cx, cy + (sz * 0.20), sz * 0.08, 0, 2.0 * Math.PI);
        ctx.Stroke();
    }
}
