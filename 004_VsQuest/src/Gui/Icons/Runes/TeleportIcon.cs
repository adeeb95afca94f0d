/*
 * Draws two concentric rings of radius .22 sz and .06 sz. Each is stroked on its own, so no line
 * joins the outer ring to the inner one.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:teleport")]
internal sealed class TeleportIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.Arc(cx, cy, sz * 0.22, 0, Math.PI * 2);
        ctx.Stroke();
        ctx.Arc(cx, cy, sz * 0.06, 0, Math.PI * 2);
        ctx.Stroke();
    }
}
