/*
 * Draws two icons from fractions of sz around (cx, cy): an hourglass of two triangles whose tips
 * meet at the centre plus a solid dot, and a ring holding a downward chevron.
 */
namespace VsQuest.Gui.Icons.BossDebuffs;

using System;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossenragewarning")]
internal sealed class BossEnrageWarningIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        var width = sz * 0.22;
        var height = sz * 0.26;

        // Two small triangles above and below the center, apex at center.
        ctx.MoveTo(cx - width, cy - height);
        ctx.LineTo(cx + width, cy - height);
        ctx.LineTo(cx, cy);
        // ClosePath draws the third edge from the centre back to the first corner.
        ctx.ClosePath();
        ctx.Stroke();

        ctx.MoveTo(cx - width, cy + height);
        ctx.LineTo(cx + width, cy + height);
        ctx.LineTo(cx, cy);
        ctx.ClosePath();
        ctx.Stroke();

        // Small dot below the center.
        ctx.Arc(cx, cy + (height * 0.35), sz * 0.025, 0, 2 * Math.PI);
        // Filling gives a solid dot. For sz = 32, height is 8.32, so the dot sits 0.35 × 8.32 ≈
        // 2.9 below centre with radius 0.8. That lies well inside the lower triangle.
        ctx.Fill();
    }
}

[IconKey("vsquest:bossoxygendrainaura")]
internal sealed class BossOxygenDrainAuraIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Outer aura ring.
        ctx.Arc(cx, cy, sz * 0.30, 0, 2 * Math.PI);
        // The ring has radius 0.30·sz, and the chevron tip at 0.22·sz below centre stays inside
        // it.
        ctx.Stroke();

        // Downward chevron inside the ring.
        ctx.MoveTo(cx - (sz * 0.14), cy + (sz * 0.06));
        ctx.LineTo(cx, cy + (sz * 0.22));
        ctx.LineTo(cx + (sz * 0.14), cy + (sz * 0.06));
        ctx.Stroke();
    }
}
