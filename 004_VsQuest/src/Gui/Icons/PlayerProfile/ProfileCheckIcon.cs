/*
 * Strokes a check mark as one two-segment polyline, down from the left to a low vertex and then up
 * to the upper right.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    [IconKey("vsquest:profile-check")]
    internal sealed class ProfileCheckIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // Width goes through GuiElement.scaled rather than being derived from sz, so it does
            // not grow with the icon.
            ctx.LineWidth = GuiElement.scaled(2.5);
            ctx.MoveTo(cx - sz * 0.6, cy - sz * 0.1);
            ctx.LineTo(cx - sz * 0.15, cy + sz * 0.5);
            ctx.LineTo(cx + sz * 0.7, cy - sz * 0.55);
            ctx.Stroke();
        }
    }
}
