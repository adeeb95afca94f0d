/*
 * Draws an anchor from strokes only: shaft, diamond head, ring, curved arm and one barb, in the
 * context's current colour and line width.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:sandanchor")]
internal sealed class SandAnchorIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx, cy - sz * 0.28);
        ctx.LineTo(cx, cy + sz * 0.12);
        ctx.Stroke();

        ctx.MoveTo(cx, cy - sz * 0.30);
        ctx.LineTo(cx + sz * 0.05, cy - sz * 0.24);
        ctx.LineTo(cx, cy - sz * 0.18);
        ctx.LineTo(cx - sz * 0.05, cy - sz * 0.24);
        ctx.ClosePath();
        ctx.Stroke();

        // The ring spans cy + .08 sz to cy + .24 sz, so the end of the shaft at cy + .12 sz
        // reaches into it.
        ctx.Arc(cx, cy + sz * 0.16, sz * 0.08, 0, Math.PI * 2);
        ctx.Stroke();

        // The arm runs clockwise on screen from .3π (lower right) through straight down to 1.1π,
        // just above the left side. The barb starts at that end point.
        ctx.Arc(cx, cy, sz * 0.22, Math.PI * 0.3, Math.PI * 1.1);
        ctx.Stroke();

        ctx.MoveTo(cx + (float)Math.Cos(Math.PI * 1.1) * sz * 0.22, cy + (float)Math.Sin(Math.PI * 1.1) * sz * 0.22);
        ctx.LineTo(cx + (float)Math.Cos(Math.PI * 1.25) * sz * 0.16, cy + (float)Math.Sin(Math.PI * 1.25) * sz * 0.16);
        ctx.LineTo(cx + (float)Math.Cos(Math.PI * 0.95) * sz * 0.16, cy + (float)Math.Sin(Math.PI * 0.95) * sz * 0.16);
        ctx.Stroke();
    }
}
