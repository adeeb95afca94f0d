/*
 * Strokes an almond outline, then a separate vertical line through its centre, using the context's
 * current source and width.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Eye with slit pupil (curse attraction)</summary>
    [IconKey("vsquest:bosscursemark")]
    internal sealed class BossCurseMarkIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The almond has half-width r = 0.32 sz and control height h = 0.14 sz, so its curves
            // peak 0.105 sz from cy.
            double r = sz * 0.32f, h = sz * 0.14f;
            ctx.MoveTo(cx - r, cy);
            ctx.CurveTo(cx - r * 0.5f, cy - h, cx + r * 0.5f, cy - h, cx + r, cy);
            ctx.CurveTo(cx + r * 0.5f, cy + h, cx - r * 0.5f, cy + h, cx - r, cy);
            ctx.ClosePath();
            ctx.Stroke();
            // The line spans ±0.75 h, exactly the curves' peak height at cx, so its ends meet the
            // outline.
            ctx.MoveTo(cx, cy - h * 0.75f);
            ctx.LineTo(cx, cy + h * 0.75f);
            ctx.Stroke();
        }
    }
}
