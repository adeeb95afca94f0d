/*
 * Draws an hourglass in the given colour as two separately stroked triangles that meet point to
 * point at (cx, cy).
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Hourglass silhouette, sand timer.
    /// </summary>
    [IconKey("encounter:hourglass", "encounter:procession", "encounter:sand-timer")]
    internal sealed class HourglassIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 8% of sz with GuiElement.scaled(1.0) as a floor. Round joins soften
            // every triangle corner.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.08);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // w is the half-width of each flat edge and h its distance from centre. sz 40 gives
            // 32-unit edges 18 units above and below cy.
            double w = sz * 0.4;
            double h = sz * 0.45;

            // Top bulb (triangle outline).
            ctx.MoveTo(cx - w, cy - h);
            // The top triangle runs along its top edge left to right, then down to the centre.
            // ClosePath returns it to the top-left corner.
            ctx.LineTo(cx + w, cy - h);
            ctx.LineTo(cx, cy);
            ctx.ClosePath();
            ctx.Stroke();

            // Bottom bulb.
            ctx.MoveTo(cx - w, cy + h);
            // The bottom triangle mirrors the top one as its own path. The two share only the
            // vertex (cx, cy).
            ctx.LineTo(cx + w, cy + h);
            ctx.LineTo(cx, cy);
            ctx.ClosePath();
            ctx.Stroke();
        }
    }
}
