/*
 * Draws a sun disk. It fills a circle and outlines it through ArcanumGuiTheme helpers, then
 * strokes eight short rays around it at 70% of the given alpha.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Sun disk silhouette, the Aten disk from Egyptian mythology.
    /// </summary>
    [IconKey("encounter:sun-disk", "encounter:timer", "encounter:sun")]
    internal sealed class SunDiskIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // r is the disk radius, so sz 20 gives r = 6.4.
            double r = sz * 0.32;

            // The fill and the outline ring share radius r, and the ring width is
            // GuiElement.scaled(0.8).
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, r, color);
            // Outline ring.
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, r, color, GuiElement.scaled(0.8));

            // Radiant spokes (suggestion of light rays).
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.7);
            // The ray width is a fixed scaled(0.8) rather than a fraction of sz, so rays stay thin
            // at any icon size.
            ctx.LineWidth = GuiElement.scaled(0.8);
            ctx.LineCap = LineCap.Round;
            // Eight rays are placed π/4 apart, starting at angle 0 (pointing right).
            for (int i = 0; i < 8; i++)
            {
                double angle = i * System.Math.PI / 4;
                // Each ray starts scaled(1) beyond the disk edge.
                double x1 = cx + System.Math.Cos(angle) * (r + GuiElement.scaled(1));
                double y1 = cy + System.Math.Sin(angle) * (r + GuiElement.scaled(1));
                // Each ray ends scaled(3) beyond the edge, so its length is scaled(2) whatever sz
                // is.
                double x2 = cx + System.Math.Cos(angle) * (r + GuiElement.scaled(3));
                double y2 = cy + System.Math.Sin(angle) * (r + GuiElement.scaled(3));
                ctx.MoveTo(x1, y1);
                ctx.LineTo(x2, y2);
                // Each ray is stroked separately, so no line joins one ray's end to the next ray's
                // start.
                ctx.Stroke();
            }
        }
    }
}
