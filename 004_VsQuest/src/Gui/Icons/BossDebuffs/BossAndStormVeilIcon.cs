/*
 * Strokes three concentric arcs about (cx, cy) that alternate between lower and upper halves as
 * their radii shrink.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Cloud shape (vision reduced)</summary>
    [IconKey("vsquest:bossandstormveil")]
    internal sealed class BossAndStormVeilIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // Cairo angles grow toward +y, so 0.2 to π − 0.2 sweeps the lower side. Each arc stops
            // 0.2 radians short of horizontal at both ends.
            ctx.Arc(cx, cy, sz * 0.28f, 0.2f, (float)(System.Math.PI - 0.2));
            ctx.Stroke();
            // The middle arc, radius 0.20 sz, spans π + 0.2 to 2π − 0.2 and so bows upward. The
            // Stroke after each arc clears the path, so no line joins the arcs.
            ctx.Arc(cx, cy, sz * 0.20f, (float)(System.Math.PI + 0.2), (float)(2 * System.Math.PI - 0.2));
            ctx.Stroke();
            ctx.Arc(cx, cy, sz * 0.12f, 0.2f, (float)(System.Math.PI - 0.2));
            ctx.Stroke();
        }
    }
}
