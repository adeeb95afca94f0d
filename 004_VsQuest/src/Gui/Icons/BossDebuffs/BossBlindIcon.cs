/*
 * Strokes an almond outline made of two mirrored Bézier curves, then strokes an X across it. Both
 * use the context's current source and width.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Eye with X (terrain info disabled)</summary>
    [IconKey("vsquest:bossdebuff:blind")]
    internal sealed class BossBlindIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // r is the almond's half-width and h the height of its control points, so sz 40 gives
            // r = 12 and h = 5.2.
            double r = sz * 0.3f;
            double h = sz * 0.13f;
            ctx.MoveTo(cx - r, cy);
            // The upper curve runs left to right with both control points at cy − h, so it peaks
            // 0.75 h above centre. The lower curve mirrors it back to the start.
            ctx.CurveTo(cx - r * 0.5f, cy - h, cx + r * 0.5f, cy - h, cx + r, cy);
            ctx.CurveTo(cx + r * 0.5f, cy + h, cx - r * 0.5f, cy + h, cx - r, cy);
            ctx.ClosePath();
            ctx.Stroke();
            // Each MoveTo starts a new subpath, so both X strokes share one path and one Stroke.
            // Their ends reach ±0.16 sz across and ±0.14 sz down.
            ctx.MoveTo(cx - sz * 0.16f, cy - sz * 0.14f);
            ctx.LineTo(cx + sz * 0.16f, cy + sz * 0.14f);
            ctx.MoveTo(cx + sz * 0.16f, cy - sz * 0.14f);
            ctx.LineTo(cx - sz * 0.16f, cy + sz * 0.14f);
            ctx.Stroke();
        }
    }
}
