/*
 * Draws a tombstone in the given colour. One closed path makes an arched top over straight sides,
 * and two further strokes make a cross.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Tombstone silhouette, memorial stone.
    /// </summary>
    [IconKey("encounter:tombstone", "encounter:grave")]
    internal sealed class TombstoneIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 8% of sz with GuiElement.scaled(1.0) as a floor, using round caps and
            // joins.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.08);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // w is both the arch radius and the body's half-width. top is the arch's centre line
            // at cy − 0.3 sz, and bot is the base at cy + 0.35 sz.
            double w = sz * 0.35;
            double top = cy - sz * 0.3;
            double bot = cy + sz * 0.35;

            // Stone body outline (arched top, rectangular below).
            ctx.NewSubPath();
            // In Cairo's y-down space, π to 2π sweeps over the top from (cx − w, top) to (cx + w,
            // top). The arch peaks at cy − 0.65 sz.
            ctx.Arc(cx, top, w, System.Math.PI, 2 * System.Math.PI);
            // The right side drops from the arch's end to the base, and the base runs back left.
            ctx.LineTo(cx + w, bot);
            ctx.LineTo(cx - w, bot);
            // ClosePath adds the left side, back up to the arch's start.
            ctx.ClosePath();
            ctx.Stroke();

            // Cross detail.
            ctx.MoveTo(cx, top + sz * 0.15);
            // The upright runs from top + 0.15 sz to top + 0.45 sz, which is cy − 0.15 sz to cy +
            // 0.15 sz.
            ctx.LineTo(cx, top + sz * 0.45);
            ctx.Stroke();
            // The crossbar at top + 0.3 sz, which equals cy, spans ±0.12 sz.
            ctx.MoveTo(cx - sz * 0.12, top + sz * 0.3);
            ctx.LineTo(cx + sz * 0.12, top + sz * 0.3);
            ctx.Stroke();
        }
    }
}
