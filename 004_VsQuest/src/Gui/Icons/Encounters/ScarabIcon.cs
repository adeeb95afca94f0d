/*
 * Draws a beetle in the given colour with round caps. It strokes a body circle split by a centre
 * line and two mirrored pairs of legs, fills a small head above the body, then strokes two
 * antennae.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Scarab beetle silhouette, ancient Egyptian symbol of rebirth.
    /// </summary>
    [IconKey("encounter:scarab", "encounter:mob-counter")]
    internal sealed class ScarabIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 6% of sz with GuiElement.scaled(0.8) as a floor.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(0.8), sz * 0.06);
            ctx.LineCap = LineCap.Round;

            // Every body part is placed from bodyR, so sz 40 gives a body 28 units across.
            double bodyR = sz * 0.35;

            // Body (circle).
            ctx.NewSubPath();
            // NewSubPath drops any current point, so the circle starts without a joining line.
            ctx.Arc(cx, cy, bodyR, 0, 2 * System.Math.PI);
            ctx.Stroke();

            // Center line (carapace division).
            ctx.MoveTo(cx, cy - bodyR);
            // The centre line runs the body's full diameter.
            ctx.LineTo(cx, cy + bodyR);
            ctx.Stroke();

            // Leg hints.
            for (int i = -1; i <= 1; i += 2)
            {
                // Top leg.
                ctx.MoveTo(cx, cy - bodyR * 0.3);
                // The loop runs with i = −1, then i = 1, mirroring each leg to the left and to the
                // right. The upper leg goes from 0.3 bodyR above centre out to 0.7 bodyR, ending
                // 0.1 bodyR above cy.
                ctx.LineTo(cx + i * bodyR * 0.7, cy - bodyR * 0.1);
                ctx.Stroke();
                // Bottom leg.
                ctx.MoveTo(cx, cy);
                // The lower leg starts at the centre and reaches 0.8 bodyR out and 0.2 bodyR down.
                // With bodyR 14 it ends at (cx ± 11.2, cy + 2.8).
                ctx.LineTo(cx + i * bodyR * 0.8, cy + bodyR * 0.2);
                ctx.Stroke();
            }

            // Head (small circle at top).
            ArcanumGuiTheme.FillCircle(ctx, cx, cy - bodyR - GuiElement.scaled(1), GuiElement.scaled(1.2), color);

            // Antennae.
            ctx.MoveTo(cx - GuiElement.scaled(1), cy - bodyR - GuiElement.scaled(1));
            // The antennae start at the head's centre height, scaled(1) to each side, and rise to
            // scaled(3) above the body. Their size follows GuiElement scaling rather than sz.
            ctx.LineTo(cx - GuiElement.scaled(2.5), cy - bodyR - GuiElement.scaled(3));
            ctx.Stroke();
            ctx.MoveTo(cx + GuiElement.scaled(1), cy - bodyR - GuiElement.scaled(1));
            // The right antenna mirrors the left one across cx.
            ctx.LineTo(cx + GuiElement.scaled(2.5), cy - bodyR - GuiElement.scaled(3));
            ctx.Stroke();
        }
    }
}
