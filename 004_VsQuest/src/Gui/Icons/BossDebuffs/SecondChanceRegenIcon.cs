/*
 * Draws a plus sign: one vertical and one horizontal stroke, each reaching 0.25 of the icon size
 * on either side of the center and stroked separately.
 */
using ArcanumLib.Gui.Icons;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    [IconKey("vsquest:secondchanceregen")]
    internal sealed class SecondChanceRegenIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color)
        {
            ctx.MoveTo(cx, cy - sz * 0.25);
            ctx.LineTo(cx, cy + sz * 0.25);
            ctx.Stroke();
            ctx.MoveTo(cx - sz * 0.25, cy);
            ctx.LineTo(cx + sz * 0.25, cy);
            ctx.Stroke();
        }
    }
}
