/*
 * Draws a pyramid in the given colour: a stroked triangle, a vertical line from apex to base, and
 * a base line that extends slightly past both corners.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Pyramid silhouette, geometric representation of ancient structures.
    /// </summary>
    [IconKey("encounter:pyramid", "encounter:wave-counter")]
    internal sealed class PyramidIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // This is a lighter stroke than most encounter icons: 6% of sz, with
            // GuiElement.scaled(0.8) as a floor.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(0.8), sz * 0.06);
            ctx.LineJoin = LineJoin.Round;

            double w = sz * 0.5;
            // h holds the apex y at cy − 0.4 sz and b the base y at cy + 0.4 sz. w is the base's
            // half-width.
            double h = cy - sz * 0.4;
            double b = cy + sz * 0.4;

            // Outline pyramid (triangle).
            ctx.MoveTo(cx, h);
            // The path goes apex, bottom-right, bottom-left. ClosePath adds the left side, so
            // round joins apply at all three corners.
            ctx.LineTo(cx + w, b);
            ctx.LineTo(cx - w, b);
            ctx.ClosePath();
            ctx.Stroke();

            // Vertical center line.
            ctx.MoveTo(cx, h);
            // The centre line runs the full 0.8 sz height, from apex to base.
            ctx.LineTo(cx, b);
            ctx.Stroke();

            // Base line.
            ctx.MoveTo(cx - w - GuiElement.scaled(1), b);
            // The base is stroked again on top of the triangle's base, extended
            // GuiElement.scaled(1) past each corner.
            ctx.LineTo(cx + w + GuiElement.scaled(1), b);
            ctx.Stroke();
        }
    }
}
