/*
 * Draws one icon of two equal open arcs side by side, centred 0.14·sz left and right of centre and
 * 0.06·sz above it.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bosslifedrainnova")]
internal sealed class BossLifeDrainNovaIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Each arc runs from 0.8π to 2.2π, which leaves its 0.6π gap around π/2, straight down in
        // Cairo's y-down space. The Stroke in between stops a joining line from one arc to the
        // next.
        ctx.Arc(cx - (sz * 0.14), cy - (sz * 0.06), sz * 0.16, Math.PI * 0.8, Math.PI * 2.2);
        ctx.Stroke();
        ctx.Arc(cx + (sz * 0.14), cy - (sz * 0.06), sz * 0.16, Math.PI * 0.8, Math.PI * 2.2);
        ctx.Stroke();
    }
}
