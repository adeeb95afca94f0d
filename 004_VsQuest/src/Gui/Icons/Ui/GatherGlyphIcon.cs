/*
 * Strokes a rounded rectangle through ArcanumGuiTheme.StrokeRoundedRect and a short line along its
 * top edge.
 */
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:kind-gather")]
internal sealed class GatherGlyphIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.LineCap = LineCap.Round;

        double w = r * 0.9, h = r * 0.72;
        // With w = 0.9r and h = 0.72r the box spans cx ± 0.9r and cy - 0.216r to cy + 1.224r, so
        // most of it lies below centre.
        ArcanumGuiTheme.StrokeRoundedRect(ctx, cx - w, cy - h * 0.3, w * 2, h * 2, r * 0.28, color, GuiElement.scaled(1.6));
        ctx.MoveTo(cx - r * 0.25, cy - h * 0.3);
        ctx.LineTo(cx + r * 0.25, cy - h * 0.3);
        ctx.Stroke();
    }
}
