/*
 * Strokes two concentric rings at 0.18sz and 0.09sz with width 0.06sz, then fills a 0.04sz centre
 * dot.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-coin")]
internal sealed class NpcCoinIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double outer = sz * 0.18;
        double mid = sz * 0.09;
        double tiny = sz * 0.04;
        ctx.LineWidth = sz * 0.06;

        ctx.Arc(cx, cy, outer, 0, Math.PI * 2);
        ctx.Stroke();

        // Half the width on each side leaves 0.03sz between the rings and 0.02sz between the inner
        // ring and the dot.
        ctx.Arc(cx, cy, mid, 0, Math.PI * 2);
        ctx.Stroke();

        ctx.Arc(cx, cy, tiny, 0, Math.PI * 2);
        ctx.Fill();
    }
}
