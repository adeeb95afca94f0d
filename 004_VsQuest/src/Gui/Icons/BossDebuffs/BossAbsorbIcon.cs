/*
 * Draws a downward arrow from 0.28 sz above centre to 0.05 sz below it, then fills a dot just
 * under its tip, using the context's current source and line width.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Downward arrow into floor (mana drained)</summary>
    [IconKey("vsquest:bossabsorb")]
    internal sealed class BossAbsorbIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.MoveTo(cx, cy - sz * 0.28f);
            ctx.LineTo(cx, cy + sz * 0.05f);
            ctx.Stroke();
            // The arrowhead's wings start 0.10 sz to each side and 0.08 sz above centre, and meet
            // at the shaft's tip.
            ctx.MoveTo(cx - sz * 0.10f, cy - sz * 0.08f);
            ctx.LineTo(cx, cy + sz * 0.05f);
            ctx.LineTo(cx + sz * 0.10f, cy - sz * 0.08f);
            ctx.Stroke();
            // The dot is centred 0.12 sz below cy with a radius of 0.06 sz. It spans cy + 0.06 to
            // cy + 0.18 sz, leaving a 0.01 sz gap below the tip.
            ctx.Arc(cx, cy + sz * 0.12f, sz * 0.06f, 0, 2 * System.Math.PI);
            ctx.Fill();
        }
    }
}
