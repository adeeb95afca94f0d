/*
 * Draws a small ring with two short stroked dashes.
 */
using ArcanumLib.Gui.Icons;
using Cairo;
using System;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:scales-beam")]
    internal sealed class ScalesBeamIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            // Small ring plus two diagonal dashes pointing outward.
            ctx.Arc(cx, cy, sz * 0.10, 0, Math.PI * 2);
            ctx.Stroke();
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Sign -1 and +1 give angles of minus and plus a quarter of pi. With y pointing
                // down, these are up-right and down-right, so both dashes sit on the right side,
                // running from radius 0.16 to 0.34.
                double angle = sign * (Math.PI / 4);
                ctx.MoveTo(cx + Math.Cos(angle) * sz * 0.16, cy + Math.Sin(angle) * sz * 0.16);
                ctx.LineTo(cx + Math.Cos(angle) * sz * 0.34, cy + Math.Sin(angle) * sz * 0.34);
            }
            ctx.Stroke();
        }
    }
}
