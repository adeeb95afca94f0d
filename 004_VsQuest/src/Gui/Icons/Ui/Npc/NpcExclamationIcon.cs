/*
 * Strokes a vertical bar and fills a dot below it, all sized from sz, forming an exclamation mark.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-exclamation")]
internal sealed class NpcExclamationIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double barWidth = sz * 0.12;
        double barTop = cy - sz * 0.18;
        double barBottom = cy + sz * 0.08;
        ctx.LineWidth = barWidth;
        ctx.MoveTo(cx, barTop);
        ctx.LineTo(cx, barBottom);
        ctx.Stroke();

        double dotR = barWidth * 0.45;
        // Round caps extend the bar to cy + 0.14sz; the 0.054sz dot at cy + 0.24sz leaves a
        // 0.046sz gap.
        ctx.Arc(cx, cy + sz * 0.24, dotR, 0, Math.PI * 2);
        ctx.Fill();
    }
}
