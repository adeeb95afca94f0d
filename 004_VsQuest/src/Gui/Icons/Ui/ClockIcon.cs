/*
 * Draws a clock face of the full given radius with two hands, setting its own colour and a
 * GUI-scaled line width.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:clock")]
internal sealed class ClockIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double radius, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.2);
        // NewSubPath drops any current point so the arc doesn't get a joining line from it.
        ctx.NewSubPath();
        ctx.Arc(cx, cy, radius, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.MoveTo(cx, cy);
        ctx.LineTo(cx, cy - radius * 0.65);
        ctx.Stroke();
        ctx.MoveTo(cx, cy);
        ctx.LineTo(cx - radius * 0.45, cy + radius * 0.25);
        ctx.Stroke();
    }
}
