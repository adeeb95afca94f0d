/*
 * Draws two icons: a teardrop outline crossed by a diagonal slash, and a long vertical stroke with
 * a crossbar below its middle.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

/// <summary>
/// The attribute carries two keys for this one class.
/// </summary>
[IconKey("vsquest:bosshuntarenasuppression", "vsquest:bosspotionsuppression")]
internal sealed class BossHuntArenaSuppressionIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // radius is used only as the offset of the top point, 0.26·sz above centre. The two curves
        // meet at the bottom, 0.24·sz below centre.
        var radius = sz * 0.26;

        // A bottle outline.
        ctx.MoveTo(cx, cy - radius);
        ctx.CurveTo(cx + (sz * 0.16), cy - (sz * 0.08), cx + (sz * 0.10), cy + (sz * 0.12), cx, cy + (sz * 0.24));
        // This curve mirrors the first in x and ends on the starting point, so ClosePath only
        // joins the ends.
        ctx.CurveTo(cx - (sz * 0.10), cy + (sz * 0.12), cx - (sz * 0.16), cy - (sz * 0.08), cx, cy - radius);
        ctx.ClosePath();
        ctx.Stroke();

        // Diagonal slash across the bottle to indicate suppression.
        ctx.MoveTo(cx - (sz * 0.14), cy + (sz * 0.08));
        ctx.LineTo(cx + (sz * 0.14), cy - (sz * 0.08));
        ctx.Stroke();
    }
}

[IconKey("vsquest:bossexecute")]
internal sealed class BossExecuteIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx, cy - (sz * 0.28));
        ctx.LineTo(cx, cy + (sz * 0.22));
        ctx.Stroke();

        // The crossbar sits 0.06·sz below centre. The stem runs from 0.28·sz above centre to
        // 0.22·sz below it.
        ctx.MoveTo(cx - (sz * 0.14), cy + (sz * 0.06));
        ctx.LineTo(cx + (sz * 0.14), cy + (sz * 0.06));
        ctx.Stroke();
    }
}
