/*
 * Strokes three stacked zigzag lines, each as its own path. It sets the line width to 2, and that
 * width stays on the context after the method returns.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Zigzag rows (hazard trail)</summary>
    [IconKey("vsquest:bossashfloor")]
    internal sealed class BossAshFloorIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.LineWidth = 2f;
            // The rows sit at cy − 0.14 sz, cy and cy + 0.14 sz. Each row is stroked before the
            // next one begins.
            for (int y = -1; y <= 1; y++)
            {
                double py = cy + y * sz * 0.14f;
                ctx.MoveTo(cx - sz * 0.24f, py);
                // Five points per row step 0.12 sz from cx − 0.24 sz to cx + 0.24 sz. The MoveTo
                // point shares its x with the first LineTo.
                for (int x = 0; x <= 4; x++)
                {
                    double px = cx - sz * 0.24f + x * sz * 0.12f;
                    // Even points sit 0.04 sz above the row and odd points below it, so with sz 50
                    // each row swings between py − 2 and py + 2.
                    double yOffset = (x % 2) == 0 ? -sz * 0.04f : sz * 0.04f;
                    ctx.LineTo(px, py + yOffset);
                }
                ctx.Stroke();
            }
        }
    }
}
