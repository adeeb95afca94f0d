/*
 * Helper that outlines a scarab at a given centre and size for the scarab icons, stroking and
 * filling in the caller's current source.
 */
using System;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

internal static class DuatScarab
{
    public static void Draw(Context ctx, double cx, double cy, double sz)
    {
        ctx.Save();
        ctx.Translate(cx, cy);
        ctx.Scale(1.0, 1.3);
        ctx.Arc(0, 0, sz * 0.14, 0, Math.PI * 2);
        // Restoring before Stroke keeps the stretched 0.14sz by 0.182sz ellipse path but strokes
        // it with an unscaled line width.
        ctx.Restore();
        ctx.Stroke();
        ctx.MoveTo(cx, cy - sz * 0.17);
        ctx.LineTo(cx, cy + sz * 0.17);
        ctx.Stroke();

        ctx.Arc(cx, cy - sz * 0.24, sz * 0.05, 0, Math.PI * 2);
        ctx.Fill();

        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i < 3; i++)
            {
                double sy = cy - sz * 0.08 + i * sz * 0.09;
                ctx.MoveTo(cx + side * sz * 0.13, sy);
                // (i - 1) tilts the three leg tips 0.05sz up, level, then 0.05sz down.
                ctx.LineTo(cx + side * sz * 0.22, sy + (i - 1) * sz * 0.05);
            }
        }
        ctx.Stroke();
    }
}
