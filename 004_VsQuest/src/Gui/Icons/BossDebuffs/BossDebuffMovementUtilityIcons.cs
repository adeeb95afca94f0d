/*
 * Draws two icons as open strokes about (cx, cy): a hook that bends up to a barbed point, and an
 * arching path that ends in an arrowhead. Each pair of arrowhead or barb lines is drawn as two
 * subpaths from one shared point and stroked together.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bosshook")]
internal sealed class BossHookIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Curved hook: a line into a small curve ending in a fishhook.
        ctx.MoveTo(cx - (sz * 0.22), cy - (sz * 0.18));
        ctx.LineTo(cx - (sz * 0.22), cy + (sz * 0.10));
        // The curve starts where the straight shank ends, at (−0.22, +0.10)·sz. At t = 0.5 it
        // reaches (0.10 + 0.84 + 0.84 + 0.10) / 8 = 0.235·sz below centre, then rises to (+0.14,
        // +0.10)·sz, where the barbs below begin.
        ctx.CurveTo(cx - (sz * 0.22), cy + (sz * 0.28), cx + (sz * 0.06), cy + (sz * 0.28), cx + (sz * 0.14), cy + (sz * 0.10));
        ctx.Stroke();

        ctx.MoveTo(cx + (sz * 0.14), cy + (sz * 0.10));
        ctx.LineTo(cx + (sz * 0.22), cy + (sz * 0.04));
        // The second MoveTo back to the tip starts a new subpath, so the two barbs are separate
        // lines from one point rather than a zigzag. A single Stroke then draws both.
        ctx.MoveTo(cx + (sz * 0.14), cy + (sz * 0.10));
        ctx.LineTo(cx + (sz * 0.22), cy + (sz * 0.18));
        ctx.Stroke();
    }
}

[IconKey("vsquest:bosscursestack:teleport")]
internal sealed class BossCurseStackTeleportIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Arching jump path.
        ctx.MoveTo(cx - (sz * 0.20), cy + (sz * 0.14));
        // Both control points lie 0.24·sz above centre, so at t = 0.5 the path is at (0.14 − 0.72
        // − 0.72 + 0.14) / 8 = −0.145, or 0.145·sz above centre.
        ctx.CurveTo(cx - (sz * 0.10), cy - (sz * 0.24), cx + (sz * 0.10), cy - (sz * 0.24), cx + (sz * 0.20), cy + (sz * 0.14));
        ctx.Stroke();

        // Arrowhead at the landing point.
        ctx.MoveTo(cx + (sz * 0.20), cy + (sz * 0.14));
        ctx.LineTo(cx + (sz * 0.10), cy + (sz * 0.08));
        // The landing point is reused as the start of each arm, which gives two separate arrowhead
        // strokes in one path.
        ctx.MoveTo(cx + (sz * 0.20), cy + (sz * 0.14));
        ctx.LineTo(cx + (sz * 0.12), cy + (sz * 0.20));
        ctx.Stroke();
    }
}
