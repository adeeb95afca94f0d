/*
 * Draws a diagonal blade from lower left to upper right and a short crossing stroke, with colour,
 * scaled width and round caps set first.
 */
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:kind-kill")]
internal sealed class KillGlyphIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.LineCap = LineCap.Round;

        double x1 = cx - r * 0.62, y1 = cy + r * 0.62;
        double x2 = cx + r * 0.62, y2 = cy - r * 0.62;
        ctx.MoveTo(x1, y1);
        ctx.LineTo(x2, y2);
        ctx.Stroke();

        double gr = r * 0.2;
        // (-0.18r, +0.18r) lies on the blade's diagonal, and the stroke runs down-right,
        // perpendicular to it, 0.4r long on each axis.
        double gx = cx - r * 0.18, gy = cy + r * 0.18;
        ctx.MoveTo(gx - gr, gy - gr);
        ctx.LineTo(gx + gr, gy + gr);
        ctx.Stroke();
    }
}
