/*
 * Outlines a drop with a point at the top and a rounded base, built from two mirrored Bézier
 * curves and stroked once.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Drop shape (sacrifice / regen penalty)</summary>
    [IconKey("vsquest:bossbloodprice")]
    internal sealed class BossBloodPriceIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The tip is 0.28 sz above centre and the bottom 0.22 sz below, so the shape sits 0.03
            // sz higher than centred.
            ctx.MoveTo(cx, cy - sz * 0.28f);
            // The right side's control points bulge to 0.18 sz and then 0.12 sz from cx. The next
            // curve mirrors them on the left.
            ctx.CurveTo(cx + sz * 0.18f, cy - sz * 0.08f, cx + sz * 0.12f, cy + sz * 0.14f, cx, cy + sz * 0.22f);
            ctx.CurveTo(cx - sz * 0.12f, cy + sz * 0.14f, cx - sz * 0.18f, cy - sz * 0.08f, cx, cy - sz * 0.28f);
            ctx.ClosePath();
            ctx.Stroke();
        }
    }
}
