/*
 * Draws a vertical shaft ending in a barbed U-curve, with two rings at its top.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:hook")]
internal sealed class HookIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx, cy - sz * 0.30f);
        ctx.LineTo(cx, cy + sz * 0.04f);
        ctx.Stroke();

        // From angle 0 to π the arc starts at the shaft's foot and, with Cairo's y axis pointing
        // down, bulges 0.12sz below it to end at cx - 0.24sz.
        ctx.Arc(cx - sz * 0.12f, cy + sz * 0.04f, sz * 0.12f, 0, MathF.PI);
        ctx.Stroke();

        ctx.MoveTo(cx - sz * 0.24f, cy + sz * 0.04f);
        ctx.LineTo(cx - sz * 0.12f, cy - sz * 0.04f);
        ctx.Stroke();

        ctx.Arc(cx, cy - sz * 0.30f, sz * 0.05f, 0, Math.PI * 2);
        ctx.Stroke();

        ctx.Arc(cx, cy - sz * 0.18f, sz * 0.05f, 0, Math.PI * 2);
        ctx.Stroke();
    }
}
