/*
 * Draws three curled streaks and three filled dots to their right, using the context's current
 * source colour.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:duatstaffsandstorm")]
internal sealed class DuatSandstormIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        for (int i = 0; i < 3; i++)
        {
            // Each row steps down 0.17sz, starts 0.05sz further right and ends 0.06sz further
            // left, so the streaks shorten from 0.46sz to 0.24sz.
            double y = cy - sz * 0.18 + i * sz * 0.17;
            double x0 = cx - sz * 0.3 + i * sz * 0.05;
            double x1 = cx + sz * 0.16 - i * sz * 0.06;
            ctx.MoveTo(x0, y);
            ctx.LineTo(x1, y);
            // Starting at π/2 puts the arc's first point on the streak's end, so the curl joins
            // it; Cairo lifts the lower end angle by 2π, sweeping π + 0.6 radians.
            ctx.Arc(x1, y - sz * 0.06, sz * 0.06, Math.PI / 2, 0.6 - Math.PI / 2);
            ctx.Stroke();
        }

        (double ox, double oy)[] grains =
        {
            (0.27, -0.10),
            (0.30, 0.06),
            (0.22, 0.20)
        };
        foreach (var grain in grains)
        {
            ctx.Arc(cx + sz * grain.ox, cy + sz * grain.oy, sz * 0.025, 0, Math.PI * 2);
            ctx.Fill();
        }
    }
}
