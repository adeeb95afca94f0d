/*
 * Strokes a check mark of width 0.12sz with round caps and joins.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-check")]
internal sealed class NpcCheckIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double half = sz * 0.3;
        ctx.LineWidth = sz * 0.12;
        // With half = 0.3sz the points are (-0.225sz, -0.015sz), (-0.015sz, 0.195sz) and (0.255sz,
        // -0.165sz): a short stroke down, then a longer one up right.
        ctx.MoveTo(cx - half * 0.75, cy - half * 0.05);
        ctx.LineTo(cx - half * 0.05, cy + half * 0.65);
        ctx.LineTo(cx + half * 0.85, cy - half * 0.55);
        ctx.Stroke();
    }
}
