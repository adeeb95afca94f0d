/*
 * Draws three stacked strokes on the left and an angled polyline on the right, in whatever colour
 * and line width the context already holds.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:dash")]
internal sealed class DashIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        for (int i = 0; i < 3; i++)
        {
            // Rows fall at cy - 0.12sz, cy and cy + 0.12sz, and each ends 0.04sz further left,
            // giving lengths of 0.18sz, 0.14sz and 0.10sz.
            double y = cy - sz * 0.12f + i * sz * 0.12f;
            ctx.MoveTo(cx - sz * 0.28f, y);
            ctx.LineTo(cx - sz * 0.1f - i * sz * 0.04f, y);
            ctx.Stroke();
        }

        ctx.MoveTo(cx + sz * 0.26f, cy - sz * 0.14f);
        ctx.LineTo(cx + sz * 0.1f, cy - sz * 0.14f);
        ctx.LineTo(cx + sz * 0.06f, cy + sz * 0.02f);
        ctx.LineTo(cx + sz * 0.06f, cy + sz * 0.14f);
        ctx.LineTo(cx + sz * 0.22f, cy + sz * 0.14f);
        ctx.Stroke();
        ctx.MoveTo(cx + sz * 0.06f, cy + sz * 0.14f);
        ctx.LineTo(cx + sz * 0.22f, cy + sz * 0.14f);
        ctx.Stroke();
    }
}
