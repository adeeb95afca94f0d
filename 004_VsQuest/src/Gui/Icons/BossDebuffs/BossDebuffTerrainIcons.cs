/*
 * Draws two outline icons: a triangle with a small ring inside it, and a regular pentagon traced
 * vertex by vertex in a loop.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bosshazardzone")]
internal sealed class BossHazardZoneIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Triangle warning sign.
        ctx.MoveTo(cx, cy - (sz * 0.28));
        // The apex is 0.28·sz above centre, and the base is 0.20·sz below centre and 0.48·sz wide.
        ctx.LineTo(cx + (sz * 0.24), cy + (sz * 0.20));
        ctx.LineTo(cx - (sz * 0.24), cy + (sz * 0.20));
        ctx.ClosePath();
        ctx.Stroke();

        // Small ring inside.
        ctx.Arc(cx, cy + (sz * 0.06), sz * 0.04, 0, 2 * Math.PI);
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossintoxaura")]
internal sealed class BossIntoxAuraIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Pentagon suggesting an intoxication aura.
        for (var i = 0; i < 5; i++)
        {
            // Starting at π/2 and stepping by 2π/5 puts the first vertex straight up. y subtracts
            // the sine because Cairo's y grows downward, so that vertex lands at cy − 0.32·sz.
            var angle = (Math.PI / 2.0) + (i * ((2.0 * Math.PI) / 5.0));
            var x = cx + (Math.Cos(angle) * sz * 0.32);
            var y = cy - (Math.Sin(angle) * sz * 0.32);

            // The first vertex needs MoveTo to begin the path, and the other four extend it with
            // LineTo. ClosePath then adds the fifth edge back to the top.
            if (i == 0)
            {
                ctx.MoveTo(x, y);
            }
            else
            {
                ctx.LineTo(x, y);
            }
        }

        ctx.ClosePath();
        ctx.Stroke();
    }
}
