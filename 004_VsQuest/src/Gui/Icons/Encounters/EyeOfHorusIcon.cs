/*
 * Draws an eye motif in the given colour with round caps and joins. It strokes an almond outline,
 * fills a centre disk through ArcanumGuiTheme.FillCircle, then strokes a short line below and a
 * curved tail off the right corner.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Eye of Horus, ancient Egyptian symbol of protection and royal power.
    /// </summary>
    [IconKey("encounter:eye-of-horus", "encounter:boss", "encounter:eye")]
    internal sealed class EyeOfHorusIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 7% of sz with GuiElement.scaled(1.0) as a floor.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.07);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // w is the almond's half-width, so the eye spans cx ± sz. h is the control-point
            // height, so the curves peak at 0.75 h, which is 0.375 sz.
            double w = sz;
            double h = sz * 0.5;

            // Outer eye shape (almond).
            ctx.NewSubPath();
            ctx.MoveTo(cx - w, cy);
            // The upper curve runs left to right and the lower curve runs back. ClosePath meets
            // the start at cx − w.
            ctx.CurveTo(cx - w * 0.5, cy - h, cx + w * 0.5, cy - h, cx + w, cy);
            ctx.CurveTo(cx + w * 0.5, cy + h, cx - w * 0.5, cy + h, cx - w, cy);
            ctx.ClosePath();
            ctx.Stroke();

            // Iris (inner circle).
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, sz * 0.12, color);

            // Decorative spiral / tear drop at bottom.
            ctx.MoveTo(cx + w * 0.15, cy + h * 0.4);
            // The line at cx + 0.15 w runs from cy + 0.2 sz to cy + 0.6 sz. It starts inside the
            // almond and ends below it.
            ctx.LineTo(cx + w * 0.15, cy + h * 1.2);
            ctx.Stroke();

            // Tail (spiral suggestion).
            ctx.MoveTo(cx + w, cy);
            // The tail starts at the almond's right corner, bulges toward cx + 1.3 w and ends at
            // (cx + 1.1 sz, cy + 0.5 sz).
            ctx.CurveTo(cx + w * 1.2, cy + h * 0.5, cx + w * 1.3, cy + h * 0.8, cx + w * 1.1, cy + h * 1.0);
            ctx.Stroke();
        }
    }
}
