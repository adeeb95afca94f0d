/*
 * Draws a stroked teardrop outline from two mirrored Bézier curves, with a filled dot inside.
 */
using ArcanumLib.Gui.Icons;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:temporalblocker")]
    internal sealed class TemporalBlockerIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            double w = sz * 0.55, h = sz * 0.65;
            // The shape is centered 0.1 h above cy. At size 100, w is 55 and h is 65, so the
            // outline runs from cy - 71.5 at the top to cy + 58.5 at the bottom.
            double sx = cx, sy = cy - h * 0.1;
            ctx.MoveTo(sx, sy - h);
            ctx.CurveTo(sx + w, sy - h * 0.7, sx + w, sy + h * 0.3, sx, sy + h);
            ctx.CurveTo(sx - w, sy + h * 0.3, sx - w, sy - h * 0.7, sx, sy - h);
            ctx.ClosePath();
            ctx.Stroke();
            ctx.Arc(cx, cy + sz * 0.08, sz * 0.12, 0, System.Math.PI * 2);
            ctx.Fill();
        }
    }
}
