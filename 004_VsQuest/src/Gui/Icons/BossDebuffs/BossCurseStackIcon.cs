/*
 * Strokes two equal circles of radius 0.18 sz side by side, each as its own path.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Overlapping circles (stacking curse)</summary>
    [IconKey("vsquest:bosscursestack")]
    internal sealed class BossCurseStackIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The centres sit 0.08 sz either side of cx, 0.16 sz apart. The circles overlap by
            // 0.20 sz, which is 10 units at sz 50.
            ctx.Arc(cx - sz * 0.08f, cy, sz * 0.18f, 0, 2 * System.Math.PI);
            ctx.Stroke();
            ctx.Arc(cx + sz * 0.08f, cy, sz * 0.18f, 0, 2 * System.Math.PI);
            ctx.Stroke();
        }
    }
}
