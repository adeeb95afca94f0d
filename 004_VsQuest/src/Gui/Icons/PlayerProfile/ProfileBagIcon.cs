/*
 * Draws a bag glyph in one color: a rounded body, a flat band across its top edge, and a stroked
 * half-circle handle arching above the band.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-bag")]
    internal sealed class ProfileBagIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ArcanumGuiTheme.FillRoundedRect(ctx, cx - sz * 0.5, cy - sz * 0.2, sz, sz * 0.8, sz * 0.15, color);
            ctx.Rectangle(cx - sz * 0.35, cy - sz * 0.35, sz * 0.7, sz * 0.2);
            ctx.Fill();
            ctx.LineWidth = sz * 0.12;
            // Angles π to 0 make Cairo sweep from π to 2π, the upper half in y-down space; the
            // handle's ends at cy−0.3·sz lie inside the band, which spans cy−0.35·sz to
            // cy−0.15·sz.
            ctx.Arc(cx, cy - sz * 0.3, sz * 0.25, System.Math.PI, 0);
            ctx.Stroke();
        }
    }
}
