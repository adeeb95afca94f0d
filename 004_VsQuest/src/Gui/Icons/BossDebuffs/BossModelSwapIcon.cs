/*
 * Draws one icon: a square with slightly rounded corners, a circle inside it, and a short line
 * from just outside the lower-right corner to a point inside.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossmodelswap")]
internal sealed class BossModelSwapIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // A square frame suggesting an identity swap.
        IconHelpers.RoundRectangle(ctx, cx - (sz * 0.16), cy - (sz * 0.16), sz * 0.32, sz * 0.32, sz * 0.02);
        ctx.Stroke();

        // Inner circle.
        ctx.Arc(cx, cy, sz * 0.1, 0, 2.0 * Math.PI);
        ctx.Stroke();

        // The start of the line, 0.18·sz out on both axes, lies just beyond the square's corner at
        // 0.16·sz.
        ctx.MoveTo(cx + (sz * 0.18), cy + (sz * 0.18));
        ctx.LineTo(cx + (sz * 0.05), cy + (sz * 0.12));
        ctx.Stroke();
    }
}
