/*
 * Fills a drop shape in the given colour, then lays a fixed warm, half-transparent highlight
 * circle on its upper left.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:fuel")]
internal sealed class FuelIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        double size = sz;
        ctx.MoveTo(cx, cy - size);
        // The two curves mirror each other about the vertical axis, running from cy - sz down to
        // cy + sz and back, so sz is the half-height.
        ctx.CurveTo(cx + size * 0.8, cy - size * 0.3, cx + size * 0.6, cy + size * 0.6, cx, cy + size);
        ctx.CurveTo(cx - size * 0.6, cy + size * 0.6, cx - size * 0.8, cy - size * 0.3, cx, cy - size);
        ctx.ClosePath();
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.Fill();
        ctx.Arc(cx - size * 0.2, cy - size * 0.2, size * 0.25, 0, Math.PI * 2);
        ctx.SetSourceRGBA(1.0, 0.85, 0.55, 0.5);
        ctx.Fill();
    }
}
