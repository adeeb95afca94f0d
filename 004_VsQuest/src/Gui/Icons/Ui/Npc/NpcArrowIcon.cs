/*
 * Strokes a right-pointing arrow, shaft and head in one Stroke, with every length and the 0.1sz
 * width scaled from sz.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-arrow")]
internal sealed class NpcArrowIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double headLen = sz * 0.22;
        double headInset = sz * 0.16;

        // With headLen = 0.22sz the shaft ends at cx + 0.077sz, the tip sits at cx + 0.209sz, and
        // the head arms reach 0.121sz above and below.
        double barEnd = cx + headLen * 0.35;
        double tipX = cx + headLen * 0.95;
        double halfH = headLen * 0.55;

        ctx.LineWidth = sz * 0.1;
        ctx.MoveTo(cx - headInset, cy);
        ctx.LineTo(barEnd, cy);

        ctx.MoveTo(barEnd - headLen * 0.05, cy - halfH);
        ctx.LineTo(tipX, cy);
        ctx.LineTo(barEnd - headLen * 0.05, cy + halfH);
        ctx.Stroke();
    }
}
