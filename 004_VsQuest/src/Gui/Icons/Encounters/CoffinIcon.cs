/*
 * Draws a coffin in the given colour: a closed four-sided outline that widens toward the bottom,
 * then a cross made of two separate strokes.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Wooden coffin silhouette, tapered ends with a center cross.
    /// </summary>
    [IconKey("encounter:coffin", "encounter:sarcophagus")]
    internal sealed class CoffinIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 8% of sz with GuiElement.scaled(1.0) as a floor. Round joins soften the
            // outline's four corners.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.08);
            ctx.LineJoin = LineJoin.Round;

            // Coffin polygon (tapered sides).
            double topW = sz * 0.35;
            // The top edge spans ±0.35 sz and the bottom edge ±0.5 sz, each 0.35 sz from cy, so
            // the outline is 0.7 sz tall and centred vertically.
            double botW = sz * 0.5;
            double top = cy - sz * 0.35;
            double bot = cy + sz * 0.35;

            // The vertices run top-left, top-right, bottom-right, bottom-left. ClosePath adds the
            // left side, so the round join also applies at the start corner.
            ctx.MoveTo(cx - topW, top);
            ctx.LineTo(cx + topW, top);
            ctx.LineTo(cx + botW, bot);
            ctx.LineTo(cx - botW, bot);
            ctx.ClosePath();
            ctx.Stroke();

            // Cross marker in center.
            ctx.MoveTo(cx, top + sz * 0.15);
            // The upright runs from top + 0.15 sz to bot − 0.15 sz, which is cy − 0.2 sz to cy +
            // 0.2 sz.
            ctx.LineTo(cx, bot - sz * 0.15);
            ctx.Stroke();
            // (top + bot) / 2 equals cy. At sz 40 the crossbar is 8 units wide over a 16-unit
            // upright.
            ctx.MoveTo(cx - sz * 0.1, (top + bot) / 2);
            ctx.LineTo(cx + sz * 0.1, (top + bot) / 2);
            ctx.Stroke();
        }
    }
}
