using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Two crossed blades, like a battle flag or the X of destruction.
    /// </summary>
    [IconKey("encounter:crossed-blades", "encounter:kill-counter", "encounter:blades")]
    internal sealed class CrossedBladesIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.07);
            ctx.LineCap = LineCap.Round;

            // Each blade runs from (−d, −d) to (+d, +d), covering 0.9·sz on both axes, so its
            // length is about 1.27·sz.
            double d = sz * 0.45;

            // Blade 1: top-left to bottom-right.
            ctx.MoveTo(cx - d, cy - d);
            ctx.LineTo(cx + d, cy + d);
            ctx.Stroke();

            // Blade 2: top-right to bottom-left.
            ctx.MoveTo(cx + d, cy - d);
            ctx.LineTo(cx - d, cy + d);
            ctx.Stroke();

            // Small crossguard dots at blade tips.
            ArcanumGuiTheme.FillCircle(ctx, cx - d, cy - d, GuiElement.scaled(1.0), color);
            ArcanumGuiTheme.FillCircle(ctx, cx + d, cy - d, GuiElement.scaled(1.0), color);
            ArcanumGuiTheme.FillCircle(ctx, cx - d, cy + d, GuiElement.scaled(1.0), color);
            ArcanumGuiTheme.FillCircle(ctx, cx + d, cy + d, GuiElement.scaled(1.0), color);
        }
    }
}
