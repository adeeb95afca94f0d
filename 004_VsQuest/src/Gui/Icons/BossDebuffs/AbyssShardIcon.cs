/*
 * Outlines a diamond centred on (cx, cy), taller than wide, as one closed four-point path. It is
 * stroked with whatever source and line width the context already carries.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.BossDebuffs
{
    /// <summary>Hollow diamond (difficulty escalation / aggro)</summary>
    [IconKey("vsquest:abyssshard")]
    internal sealed class AbyssShardIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The points sit 0.30 sz above and below and 0.20 sz to each side, so sz 20 gives an
            // outline 12 units tall and 8 wide.
            ctx.MoveTo(cx, cy - sz * 0.30f);
            ctx.LineTo(cx + sz * 0.20f, cy);
            ctx.LineTo(cx, cy + sz * 0.30f);
            ctx.LineTo(cx - sz * 0.20f, cy);
            ctx.ClosePath();
            ctx.Stroke();
        }
    }
}
