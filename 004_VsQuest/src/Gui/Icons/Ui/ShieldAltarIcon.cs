/*
 * Outlines a six-sided shield shape at 0.8 alpha with a fixed 2.0 width, then fills the same path
 * at 0.15 alpha, both in the colour's RGB.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui;

[ArcanumLib.Gui.Icons.IconKey("vsquest:altar-shield")]
internal sealed class ShieldAltarIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        double size = sz;
        ctx.SetSourceRGBA(color.R, color.G, color.B, 0.8);
        ctx.LineWidth = 2.0;
        ctx.MoveTo(cx, cy - size);
        ctx.LineTo(cx + size * 0.85, cy - size * 0.4);
        ctx.LineTo(cx + size * 0.75, cy + size * 0.5);
        ctx.LineTo(cx, cy + size);
        ctx.LineTo(cx - size * 0.75, cy + size * 0.5);
        ctx.LineTo(cx - size * 0.85, cy - size * 0.4);
        ctx.ClosePath();
        // StrokePreserve keeps the path so the following Fill reuses it; a plain Stroke would
        // leave nothing to fill.
        ctx.StrokePreserve();
        ctx.SetSourceRGBA(color.R, color.G, color.B, 0.15);
        ctx.Fill();
    }
}
