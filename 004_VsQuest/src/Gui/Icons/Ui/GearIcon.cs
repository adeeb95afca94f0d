/*
 * Draws a gear as two rings joined by six spokes, with a brighter filled hub, using the colour's
 * RGB but fixed alphas and a fixed 2.5 line width.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:gear")]
internal sealed class GearIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        double size = sz;
        ctx.SetSourceRGBA(color.R, color.G, color.B, 0.85);
        ctx.LineWidth = 2.5;
        ctx.Arc(cx, cy, size, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.Arc(cx, cy, size * 0.55, 0, Math.PI * 2);
        ctx.Stroke();

        for (int i = 0; i < 6; i++)
        {
            // Spokes every π/3 span from the 0.55sz ring to the sz ring.
            double a = i * Math.PI / 3;
            ctx.MoveTo(cx + Math.Cos(a) * size * 0.55, cy + Math.Sin(a) * size * 0.55);
            ctx.LineTo(cx + Math.Cos(a) * size, cy + Math.Sin(a) * size);
            ctx.Stroke();
        }

        ctx.Arc(cx, cy, size * 0.15, 0, Math.PI * 2);
        // Cairo clamps components above 1, so a bright channel multiplied by 1.15 just tops out.
        ctx.SetSourceRGBA(color.R * 1.15, color.G * 1.15, color.B * 1.05, 1.0);
        ctx.Fill();
    }
}
