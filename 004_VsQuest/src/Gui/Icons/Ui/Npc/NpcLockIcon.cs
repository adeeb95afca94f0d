/*
 * Strokes an arch and fills a rounded body through the private DrawRoundedRect, then fills a round
 * hole with a short stroked slot, all in the given colour.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Ui.Npc;

[ArcanumLib.Gui.Icons.IconKey("vsquest:npc-lock")]
internal sealed class NpcLockIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
        ctx.LineCap = LineCap.Round;
        ctx.LineJoin = LineJoin.Round;

        double bodyW = sz * 0.44;
        double bodyH = sz * 0.18;
        double shackleRadius = bodyW * 0.5;
        double bodyTopY = cy + sz * 0.04;
        double shackleCenterY = bodyTopY - bodyH * 0.3;

        ctx.LineWidth = sz * 0.06;
        ctx.Arc(cx, shackleCenterY, shackleRadius, Math.PI, 2 * Math.PI);
        ctx.Stroke();

        // The body starts at the arch's centre line (cy - 0.014sz), not bodyTopY, so the arch ends
        // at cx ± 0.22sz meet its sides.
        DrawRoundedRect(ctx, cx - bodyW * 0.5, shackleCenterY, bodyW, bodyH * 1.2, sz * 0.05);
        ctx.Fill();

        double keyholeR = sz * 0.035;
        double keyholeY = bodyTopY + bodyH * 0.1;
        ctx.Arc(cx, keyholeY, keyholeR, 0, Math.PI * 2);
        ctx.Fill();

        ctx.LineWidth = sz * 0.035;
        ctx.MoveTo(cx, keyholeY);
        ctx.LineTo(cx, keyholeY + bodyH * 0.25);
        ctx.Stroke();
    }

    /// <summary>
    /// Starts a fresh path and adds four quarter arcs clockwise from the top left; each Arc draws a
    /// straight edge from the previous arc's end, and ClosePath adds the left side.
    /// </summary>
    private static void DrawRoundedRect(Context ctx, double x, double y, double w, double h, double r)
    {
        ctx.NewPath();
        double x2 = x + r;
        double x3 = x + w - r;
        double y2 = y + r;
        double y3 = y + h - r;

        ctx.Arc(x2, y2, r, Math.PI, 3 * Math.PI / 2);
        ctx.Arc(x3, y2, r, 3 * Math.PI / 2, 2 * Math.PI);
        ctx.Arc(x3, y3, r, 0, Math.PI / 2);
        ctx.Arc(x2, y3, r, Math.PI / 2, Math.PI);
        ctx.ClosePath();
    }
}
