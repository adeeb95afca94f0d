/*
 * Strokes a small circle, then three larger circles, all centred on (cx, cy).
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Concentric rings (area damage)</summary>
    [IconKey("vsquest:bone-spikes")]
    internal sealed class BoneSpikesIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.Arc(cx, cy, sz * 0.10f, 0, 2 * System.Math.PI);
            ctx.Stroke();
            // The radii run 0.12, 0.24 and 0.36 sz. The three arcs build one path with no MoveTo
            // between them, and a single Stroke draws them all.
            for (int i = 1; i <= 3; i++)
                ctx.Arc(cx, cy, sz * 0.12f * i, 0, 2 * System.Math.PI);
            ctx.Stroke();
        }
    }
}
