/*
 * Strokes a ring of radius 0.55r and a centred square of half-side 0.22r, with colour, scaled
 * width and round caps set first.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:kind-shop")]
internal sealed class ShopGlyphIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineWidth = GuiElement.scaled(1.6);
        ctx.LineCap = LineCap.Round;

        ctx.NewSubPath();
        ctx.Arc(cx, cy, r * 0.55, 0, Math.PI * 2);
        ctx.Stroke();

        double s = r * 0.22;
        // The square's corners reach about 0.31r from centre, inside the ring.
        ctx.Rectangle(cx - s, cy - s, s * 2, s * 2);
        ctx.Stroke();
    }
}
