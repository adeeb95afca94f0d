/*
 * Outlines a skull from a domed top, a tapered jaw, two small eye rings and an inverted-V nose.
 * Each part is stroked on its own, so no lines join them.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Skull (cursed regen penalty)</summary>
    [IconKey("vsquest:bosscursedtouch")]
    internal sealed class BossCursedTouchIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // In Cairo's y-down space, angles π to 2π sweep over the top. The result is an upper
            // half-circle centred 0.08 sz above cy.
            ctx.Arc(cx, cy - sz * 0.08f, sz * 0.16f, System.Math.PI, 2 * System.Math.PI);
            ctx.Stroke();
            // The jaw starts at the dome's left end and narrows to ±0.10 sz at 0.18 sz below
            // centre. It ends at the dome's right end.
            ctx.MoveTo(cx - sz * 0.16f, cy - sz * 0.08f);
            ctx.LineTo(cx - sz * 0.10f, cy + sz * 0.18f);
            ctx.LineTo(cx + sz * 0.10f, cy + sz * 0.18f);
            ctx.LineTo(cx + sz * 0.16f, cy - sz * 0.08f);
            ctx.Stroke();
            // The eyes are rings of radius 0.035 sz at ±0.06 sz, 0.04 sz below centre.
            ctx.Arc(cx - sz * 0.06f, cy + sz * 0.04f, sz * 0.035f, 0, 2 * System.Math.PI);
            ctx.Stroke();
            ctx.Arc(cx + sz * 0.06f, cy + sz * 0.04f, sz * 0.035f, 0, 2 * System.Math.PI);
            ctx.Stroke();
            // The nose peaks at cy + 0.10 sz, with its feet at ±0.04 sz and cy + 0.14 sz.
            ctx.MoveTo(cx - sz * 0.04f, cy + sz * 0.14f);
            ctx.LineTo(cx, cy + sz * 0.10f);
            ctx.LineTo(cx + sz * 0.04f, cy + sz * 0.14f);
            ctx.Stroke();
        }
    }
}
