/*
 * Draws two mirrored jagged lines, five scattered dots between them and two short arcs above and
 * below. The method sets no source colour or line width and never reads color, so it draws with
 * whatever the context already holds.
 */
using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[IconKey("vsquest:randomteleport")]
internal sealed class RandomTeleportIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx - sz * 0.24, cy - sz * 0.18);
        ctx.LineTo(cx - sz * 0.18, cy - sz * 0.10);
        ctx.LineTo(cx - sz * 0.20, cy + sz * 0.02);
        ctx.LineTo(cx - sz * 0.16, cy + sz * 0.16);
        ctx.Stroke();

        ctx.Arc(cx - sz * 0.10, cy - sz * 0.14, sz * 0.015, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx - sz * 0.06, cy - sz * 0.04, sz * 0.020, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx - sz * 0.02, cy + sz * 0.06, sz * 0.015, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.02, cy - sz * 0.08, sz * 0.018, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.06, cy + sz * 0.04, sz * 0.015, 0, Math.PI * 2);
        ctx.Fill();

        ctx.MoveTo(cx + sz * 0.24, cy - sz * 0.18);
        ctx.LineTo(cx + sz * 0.18, cy - sz * 0.10);
        ctx.LineTo(cx + sz * 0.20, cy + sz * 0.02);
        ctx.LineTo(cx + sz * 0.16, cy + sz * 0.16);
        ctx.Stroke();

        // Angles grow clockwise on screen, so .2π to .8π passes through straight down and this arc
        // bows toward the centre, its lowest point at cy - .18 sz. The lower arc, 1.2π to 1.8π,
        // passes through straight up and mirrors it, its top at cy + .16 sz.
        ctx.Arc(cx, cy - sz * 0.26, sz * 0.08, Math.PI * 0.2, Math.PI * 0.8);
        ctx.Stroke();
        ctx.Arc(cx, cy + sz * 0.24, sz * 0.08, Math.PI * 1.2, Math.PI * 1.8);
        ctx.Stroke();
    }
}
