using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Miniature crossed bones and skull for death tally rows.
    /// </summary>
    [IconKey("encounter:tiny-crossbone")]
    internal sealed class TinyCrossboneIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The rods cover ±0.35·sz on both axes. No line width is set here, so the context's
            // current width is used.
            double d = sz * 0.35;
            // Crossed bones (two crossing rods).
            ctx.MoveTo(cx - d, cy - d);
            ctx.LineTo(cx + d, cy + d);
            ctx.Stroke();
            ctx.MoveTo(cx + d, cy - d);
            ctx.LineTo(cx - d, cy + d);
            ctx.Stroke();
            // Central skull (filled circle in the middle crossing).
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, GuiElement.scaled(1.2), color);
        }
    }
}
