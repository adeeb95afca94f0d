namespace VsQuest.Gui.Icons.BossDebuffs;

using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;

using Cairo;

[IconKey("vsquest:bossdamageshield")]
internal sealed class BossDamageShieldIcon : VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Shielded HP bar: a rounded rectangle with a divider, representing absorbed damage.
        IconHelpers.RoundRectangle(ctx, cx - (sz * 0.20), cy - (sz * 0.25), sz * 0.40, sz * 0.50, sz * 0.16);
        ctx.Stroke();

        // Inner divider line separating the absorbed portion from the remaining bar.
        ctx.MoveTo(cx - (sz * 0.20), cy - (sz * 0.05));
        ctx.LineTo(cx + (sz * 0.20), cy - (sz * 0.05));
        ctx.Stroke();
    }
}
