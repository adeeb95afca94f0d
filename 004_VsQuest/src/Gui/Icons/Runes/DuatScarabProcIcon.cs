/*
 * Draws a scarab via DuatScarab.Draw, nudged 0.02sz down, under four short rays.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:duatscarabproc")]
internal sealed class DuatScarabProcIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        DuatScarab.Draw(ctx, cx, cy + sz * 0.02, sz);
        for (int i = 0; i < 4; i++)
        {
            // Angles sit 0.55 radians apart, symmetric about straight up (-π/2) with offsets
            // -0.825, -0.275, 0.275 and 0.825; each ray runs from 0.3sz to 0.4sz out.
            double angle = -Math.PI / 2 + (i - 1.5) * 0.55;
            ctx.MoveTo(cx + Math.Cos(angle) * sz * 0.3, cy + Math.Sin(angle) * sz * 0.3);
            ctx.LineTo(cx + Math.Cos(angle) * sz * 0.4, cy + Math.Sin(angle) * sz * 0.4);
            ctx.Stroke();
        }
    }
}
