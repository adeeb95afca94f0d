/*
 * Draws a brick glyph: a rounded block 1.2·sz wide and 0.7·sz tall in the given color, crossed by
 * darker joint lines that split it into two staggered courses.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-brick")]
    internal sealed class ProfileBrickIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ArcanumGuiTheme.FillRoundedRect(ctx, cx - sz * 0.6, cy - sz * 0.35, sz * 1.2, sz * 0.7, sz * 0.08, color);
            // Dark mortar lines
            ctx.SetSourceRGBA(0.08, 0.08, 0.10, color.A * 0.6);
            // Joint alpha is 60% of the icon alpha; after the full-width horizontal joint, one
            // vertical joint splits the upper course at cx and two split the lower course at
            // cx±0.3·sz.
            ctx.LineWidth = sz * 0.06;
            ctx.MoveTo(cx - sz * 0.6, cy); ctx.LineTo(cx + sz * 0.6, cy); ctx.Stroke();
            ctx.MoveTo(cx, cy - sz * 0.35); ctx.LineTo(cx, cy);
            ctx.MoveTo(cx - sz * 0.3, cy); ctx.LineTo(cx - sz * 0.3, cy + sz * 0.35);
            ctx.MoveTo(cx + sz * 0.3, cy); ctx.LineTo(cx + sz * 0.3, cy + sz * 0.35);
            ctx.Stroke();
        }
    }
}
