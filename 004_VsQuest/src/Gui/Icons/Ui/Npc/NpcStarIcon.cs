/*
 * Fills a five-pointed star from ten vertices alternating between 0.3sz and 0.12sz, with NewPath
 * discarding any path left in the context.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-star")]
internal sealed class NpcStarIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        int points = 5;
        double rOuter = sz * 0.3;
        double rInner = sz * 0.12;

        ctx.NewPath();
        for (int i = 0; i < points * 2; i++)
        {
            double rr = i % 2 == 0 ? rOuter : rInner;
            // Vertices step π/5 (36°) from -π/2, so the first outer point is at the top and the
            // others follow every 72°.
            double angle = -Math.PI / 2 + i * Math.PI / points;
            double x = cx + Math.Cos(angle) * rr;
            double y = cy + Math.Sin(angle) * rr;
            if (i == 0) ctx.MoveTo(x, y); else ctx.LineTo(x, y);
        }
        ctx.ClosePath();
        ctx.Fill();
    }
}
