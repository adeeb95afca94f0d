namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bosshornofgatherer")]
internal sealed class BossHornOfGathererIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Hunting horn: a slightly tapered cone with a curved end.
        ctx.MoveTo(cx - (sz * 0.16), cy - (sz * 0.14));
        ctx.LineTo(cx - (sz * 0.02), cy - (sz * 0.06));
        ctx.LineTo(cx - (sz * 0.02), cy + (sz * 0.06));
        ctx.LineTo(cx - (sz * 0.16), cy + (sz * 0.14));
        ctx.Stroke();

        // Bell opening arcs at the right end.
        ctx.Arc(cx + (sz * 0.08), cy - (sz * 0.10), sz * 0.08, -Math.PI * 0.4, Math.PI * 0.4);
        ctx.Stroke();

        ctx.Arc(cx + (sz * 0.16), cy - (sz * 0.02), sz * 0.12, -Math.PI * 0.4, Math.PI * 0.4);
        ctx.Stroke();
    }
}
