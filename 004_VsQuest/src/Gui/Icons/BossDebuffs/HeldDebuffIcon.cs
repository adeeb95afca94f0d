/*
 * Draws a downward arrow pointing into a ring. The shaft runs from 0.28 above center to 0.04
 * below, the chevron's tip sits 0.06 below, and the circle has radius 0.10 with its center 0.18
 * below.
 */
using ArcanumLib.Gui.Icons;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:helddebuff")]
    internal sealed class HeldDebuffIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            ctx.MoveTo(cx, cy - sz * 0.28);
            ctx.LineTo(cx, cy + sz * 0.04);
            ctx.Stroke();
            ctx.MoveTo(cx - sz * 0.10, cy - sz * 0.06);
            ctx.LineTo(cx, cy + sz * 0.06);
            ctx.LineTo(cx + sz * 0.10, cy - sz * 0.06);
            ctx.Stroke();
            ctx.Arc(cx, cy + sz * 0.18, sz * 0.10, 0, System.Math.PI * 2);
            ctx.Stroke();
        }
    }
}
