/*
 * Draws two icons with loops over evenly spaced positions. The first is a ring with four diagonal
 * spikes, each capped by a small circle. The second is a row of three shrinking circles led by a
 * smaller head.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossintermissiondispel")]
internal sealed class BossIntermissionDispelIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Sun-like burst icon with a cleansing nimbus.
        ctx.Arc(cx, cy, sz * 0.18, 0, 2.0 * Math.PI);
        ctx.Stroke();

        for (var i = 0; i < 4; i++)
        {
            // Angles π/4, 3π/4, 5π/4 and 7π/4 put the spikes on the diagonals. Each spike runs
            // from 0.23·sz to 0.32·sz out, which leaves a 0.05·sz gap beyond the 0.18·sz ring.
            var angle = (Math.PI / 4.0) + (i * (Math.PI / 2.0));
            var x = cx + (Math.Cos(angle) * sz * 0.23);
            var y = cy + (Math.Sin(angle) * sz * 0.23);
            var x2 = cx + (Math.Cos(angle) * sz * 0.32);
            var y2 = cy + (Math.Sin(angle) * sz * 0.32);

            ctx.MoveTo(x, y);
            ctx.LineTo(x2, y2);
            // Stroking here, before the Arc, clears the current point. Otherwise Cairo would join
            // the spike end to the starting point of the cap circle at angle 0.
            ctx.Stroke();

            // Small circle at the spike end
            ctx.Arc(x2, y2, sz * 0.04, 0, 2.0 * Math.PI);
            ctx.Stroke();
        }
    }
}

[IconKey("vsquest:bossparasiteleech")]
internal sealed class BossParasiteLeechIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Row of shrinking body segments.
        for (var i = 0; i < 3; i++)
        {
            // For sz = 32, the centres are at cx − 5.76, cx − 1.28 and cx + 3.2, with radii 2.88,
            // 2.56 and 2.24. The centres are 4.48 apart, less than either pair of radii summed, so
            // each segment overlaps the next.
            var blobX = cx - (sz * 0.18) + (i * sz * 0.14);
            var radius = (sz * 0.09) - (i * sz * 0.01);

            ctx.Arc(blobX, cy, radius, 0, 2.0 * Math.PI);
            ctx.Stroke();
        }

        // Small head at the front of the row.
        ctx.Arc(cx + (sz * 0.22), cy, sz * 0.06, 0, 2.0 * Math.PI);
        // For sz = 32, the head spans cx + 5.12 to cx + 8.96. The last segment reaches cx + 5.44,
        // so the two overlap.
        ctx.Stroke();
    }
}
