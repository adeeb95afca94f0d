/*
 * Strokes an arch and fills a rectangle whose top edge is at cy, setting colour, scaled width and
 * round caps first.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:lock")]
internal sealed class LockIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double radius, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.4);
        ctx.LineCap = LineCap.Round;
        double archR = radius * 0.28;

        ctx.NewSubPath();
        // Cairo raises an end angle below the start by 2π, so π to 0 sweeps the upper half of the
        // 0.28r arch.
        ctx.Arc(cx, cy - radius * 0.18, archR, Math.PI, 0);
        ctx.Stroke();

        double bw = radius * 0.8, bh = radius * 0.55;
        ctx.Rectangle(cx - bw / 2, cy, bw, bh);
        ctx.Fill();
    }
}
