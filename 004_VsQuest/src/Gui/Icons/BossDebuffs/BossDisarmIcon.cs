/*
 * Draws one icon for two keys. It is a vertical stem with a crossbar above centre and a short bar
 * at its lower end, struck through by a diagonal from lower left to upper right.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossdebuff:disarm", "vsquest:bossretaliation")]
internal sealed class BossDisarmIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // A weapon/claw silhouette with a slash through it to indicate disarming.
        ctx.MoveTo(cx, cy - (sz * 0.28));
        ctx.LineTo(cx, cy + (sz * 0.14));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.16), cy - (sz * 0.12));
        ctx.LineTo(cx + (sz * 0.16), cy - (sz * 0.12));
        ctx.Stroke();

        ctx.MoveTo(cx - (sz * 0.10), cy + (sz * 0.14));
        ctx.LineTo(cx + (sz * 0.10), cy + (sz * 0.14));
        ctx.Stroke();

        // Diagonal slash through the item.
        ctx.MoveTo(cx - (sz * 0.22), cy + (sz * 0.22));
        // The slash spans ±0.22·sz on both axes, so it is a 45° line through the centre that
        // crosses the stem there.
        ctx.LineTo(cx + (sz * 0.22), cy - (sz * 0.22));
        ctx.Stroke();
    }
}
