/*
 * Draws two concentric rings at 0.6r and 0.3r with a centre dot, setting colour, a scaled 1.6 line
 * width and round caps first.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:kind-encounter")]
internal sealed class EncounterGlyphIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.LineCap = LineCap.Round;

        ctx.NewSubPath();
        ctx.Arc(cx, cy, r * 0.6, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.NewSubPath();
        ctx.Arc(cx, cy, r * 0.3, 0, Math.PI * 2);
        ctx.Stroke();
        // The dot's size comes from GuiElement.scaled(1.6), not from r, so it stays the same as
        // the rings grow.
        ArcanumGuiTheme.FillCircle(ctx, cx, cy, GuiElement.scaled(1.6), color);
    }
}
