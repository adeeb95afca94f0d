/*
 * Traces an outward spiral from the centre through 25 connected points and strokes it once. The
 * line width of 2 stays set on the context afterward.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Spiral (decaying curse)</summary>
    [IconKey("vsquest:bosscursestack:slow")]
    internal sealed class BossCurseStackSlowIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.LineWidth = 2f;
            // i runs from 0 to 24, so t goes from 0 to 1 inclusive. Only i = 0 uses MoveTo, which
            // starts the spiral at (cx, cy).
            for (int i = 0; i <= 24; i++)
            {
                var t = i / 24f;
                // The angle and the radius both grow linearly with t, and the radius reaches 0.28
                // sz. At i = 12, t = 0.5 and r = 0.14 sz.
                var a = t * 9.42477796076938;
                var r = t * sz * 0.28f;
                var x = cx + System.Math.Cos(a) * r;
                var y = cy + System.Math.Sin(a) * r;
                if (i == 0) ctx.MoveTo(x, y);
                else ctx.LineTo(x, y);
            }
            ctx.Stroke();
        }
    }
}
