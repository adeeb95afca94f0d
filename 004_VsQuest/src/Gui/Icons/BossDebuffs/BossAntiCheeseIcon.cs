/*
 * Strokes a circle of radius 0.26 sz, then a diagonal slash across it, with the context's current
 * source and width.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Slash over circle (anti-cheese)</summary>
    [IconKey("vsquest:bossanticheese")]
    internal sealed class BossAntiCheeseIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.Arc(cx, cy, sz * 0.26f, 0, 2 * System.Math.PI);
            ctx.Stroke();
            // The slash runs from lower left to upper right, ±0.18 sz on each axis. Its
            // half-length of about 0.255 sz keeps both ends just inside the 0.26 sz ring.
            ctx.MoveTo(cx - sz * 0.18f, cy + sz * 0.18f);
            ctx.LineTo(cx + sz * 0.18f, cy - sz * 0.18f);
            ctx.Stroke();
        }
    }
}
