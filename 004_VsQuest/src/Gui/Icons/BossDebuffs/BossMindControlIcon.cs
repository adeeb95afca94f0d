/*
 * Draws one icon: an outward spiral from the centre, ringed by four short diagonal spikes. The
 * spiral and the spikes are stroked at two different fixed line widths.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossmindcontrol")]
internal sealed class BossMindControlIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // LineWidth is a fixed value in user-space units, so it does not scale with sz. The spikes
        // below are drawn at 2.5.
        ctx.LineWidth = 2;

        const int Points = 20;

        for (var i = 0; i <= Points; i++)
        {
            // Casting i to float avoids integer division. At i = 20, progress reaches 1, so the
            // spiral ends at angle 2.5π, one and a quarter turns, with radius 0.18·sz.
            var progress = (float)i / Points;
            var angle = progress * (Math.PI * 2.5);
            var radius = progress * sz * 0.18;
            var x = cx + (Math.Cos(angle) * radius);
            var y = cy + (Math.Sin(angle) * radius);

            // Point 0 has radius 0, so MoveTo starts the path exactly at (cx, cy).
            if (i == 0)
            {
                ctx.MoveTo(x, y);
            }
            else
            {
                ctx.LineTo(x, y);
            }
        }

        ctx.Stroke();

        ctx.LineWidth = 2.5;

        for (var i = 0; i < 4; i++)
        {
            var angle = i * (Math.PI / 2.0) + (Math.PI / 4.0);
            // Each spike is its own MoveTo subpath, so the one Stroke after the loop draws all
            // four. The spikes run from 0.22·sz to 0.32·sz out, clear of the spiral's end at
            // 0.18·sz.
            ctx.MoveTo(cx + (Math.Cos(angle) * sz * 0.22), cy + (Math.Sin(angle) * sz * 0.22));
            ctx.LineTo(cx + (Math.Cos(angle) * sz * 0.32), cy + (Math.Sin(angle) * sz * 0.32));
        }

        ctx.Stroke();
    }
}
