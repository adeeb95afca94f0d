/*
 * Draws two icons: a pair of opposed arrows offset above and below the centre line, and three
 * circles in a row with the middle one larger.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossmimicattack")]
internal sealed class BossMimicAttackIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Two front chevrons suggesting imitated attacks from this enemy.
        ctx.MoveTo(cx - (sz * 0.20), cy - (sz * 0.08));
        // The shaft ends at x = +0.06·sz, the same point where the arrowhead below converges, so
        // the head and shaft meet.
        ctx.LineTo(cx + (sz * 0.06), cy - (sz * 0.08));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.08), cy - (sz * 0.16));
        ctx.LineTo(cx + (sz * 0.06), cy - (sz * 0.08));
        ctx.LineTo(cx - (sz * 0.08), cy);
        ctx.Stroke();

        // The second arrow is the first turned half a turn about (cx, cy). Every offset flips
        // sign, so this arrow points left, 0.08·sz below centre.
        ctx.MoveTo(cx + (sz * 0.20), cy + (sz * 0.08));
        ctx.LineTo(cx - (sz * 0.06), cy + (sz * 0.08));
        ctx.Stroke();

        ctx.MoveTo(cx + (sz * 0.08), cy + (sz * 0.16));
        ctx.LineTo(cx - (sz * 0.06), cy + (sz * 0.08));
        ctx.LineTo(cx + (sz * 0.08), cy);
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossmirrorimage")]
internal sealed class BossMirrorImageIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // The centre circle has radius 0.10·sz. The side circles have radius 0.07·sz and sit
        // 0.18·sz out, so a gap of 0.18 − 0.07 − 0.10 = 0.01·sz separates each from the middle
        // one.
        ctx.Arc(cx, cy, sz * 0.1, 0, 2.0 * Math.PI);
        ctx.Stroke();

        ctx.Arc(cx - (sz * 0.18), cy, sz * 0.07, 0, 2.0 * Math.PI);
        ctx.Stroke();

        ctx.Arc(cx + (sz * 0.18), cy, sz * 0.07, 0, 2.0 * Math.PI);
        ctx.Stroke();
    }
}
