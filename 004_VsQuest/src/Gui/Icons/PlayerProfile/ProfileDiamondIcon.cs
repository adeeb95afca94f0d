/*
 * Fills a square turned 45° with corners 0.65·sz from centre, then lays a translucent disc of
 * radius 0.18·sz over its middle.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-diamond")]
    internal sealed class ProfileDiamondIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.MoveTo(cx, cy - sz * 0.65);
            ctx.LineTo(cx + sz * 0.65, cy);
            ctx.LineTo(cx, cy + sz * 0.65);
            ctx.LineTo(cx - sz * 0.65, cy);
            ctx.ClosePath();
            ctx.Fill();
            // The disc uses a fixed pale color instead of the given one, with alpha at half of
            // color.A so it fades along with the icon.
            ctx.SetSourceRGBA(1.0, 0.95, 0.75, color.A * 0.5);
            ctx.Arc(cx, cy, sz * 0.18, 0, System.Math.PI * 2);
            ctx.Fill();
        }
    }
}
