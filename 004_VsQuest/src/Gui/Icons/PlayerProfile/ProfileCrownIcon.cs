/*
 * Fills a crown silhouette as one closed nine-vertex path with three peaks, two valleys and a base
 * narrowing from ±sz to ±0.8·sz.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-crown")]
    internal sealed class ProfileCrownIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The outline spans 2·sz wide and 1.3·sz tall: outer peaks at ±0.6·sz reach 0.5·sz
            // above centre, the middle one 0.7·sz, and valleys dip to 0.2·sz below.
            ctx.MoveTo(cx - sz, cy + sz * 0.3);
            ctx.LineTo(cx - sz * 0.6, cy - sz * 0.5);
            ctx.LineTo(cx - sz * 0.2, cy + sz * 0.2);
            ctx.LineTo(cx, cy - sz * 0.7);
            ctx.LineTo(cx + sz * 0.2, cy + sz * 0.2);
            ctx.LineTo(cx + sz * 0.6, cy - sz * 0.5);
            ctx.LineTo(cx + sz, cy + sz * 0.3);
            ctx.LineTo(cx + sz * 0.8, cy + sz * 0.6);
            ctx.LineTo(cx - sz * 0.8, cy + sz * 0.6);
            ctx.ClosePath();
            ctx.Fill();
        }
    }
}
