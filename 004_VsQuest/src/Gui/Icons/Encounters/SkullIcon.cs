/*
 * Draws a skull in the given colour. It strokes a cranium circle, fills two eye sockets through
 * ArcanumGuiTheme.FillCircle and strokes a closed V nose, then draws two long diagonals with
 * reduced alpha and width.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Skull silhouette, symbol of death and danger.
    /// </summary>
    [IconKey("encounter:skull", "encounter:crossbone")]
    internal sealed class SkullIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 8% of sz with GuiElement.scaled(1.0) as a floor, using round caps and
            // joins.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.08);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // The cranium has a radius of 0.45 sz and its centre sits 0.05 sz above cy, so the
            // circle spans cy − 0.5 sz to cy + 0.4 sz.
            double r = sz * 0.45;

            // Cranium (circle).
            ctx.NewSubPath();
            ctx.Arc(cx, cy - sz * 0.05, r, 0, 2 * System.Math.PI);
            ctx.Stroke();

            // Eye sockets.
            ArcanumGuiTheme.FillCircle(ctx, cx - sz * 0.2, cy - sz * 0.15, sz * 0.12, color);
            // The sockets have a radius of 0.12 sz and sit ±0.2 sz across and 0.15 sz up, leaving
            // their inner edges 0.16 sz apart.
            ArcanumGuiTheme.FillCircle(ctx, cx + sz * 0.2, cy - sz * 0.15, sz * 0.12, color);

            // Nose (V shape).
            ctx.MoveTo(cx, cy + sz * 0.05);
            // The nose is a triangle rising from a base at cy + 0.18 sz to its point at cy + 0.05
            // sz. It is closed and stroked.
            ctx.LineTo(cx - sz * 0.08, cy + sz * 0.18);
            ctx.LineTo(cx + sz * 0.08, cy + sz * 0.18);
            ctx.ClosePath();
            ctx.Stroke();

            // Faded crossed bones behind the skull.
            double jaw = sz * 0.9;
            // The diagonals come after the skull parts and use 35% of the given alpha. This colour
            // and the thinner width stay on the context afterward.
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A * 0.35);
            // The width is 6% of sz with GuiElement.scaled(0.8) as a floor.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(0.8), sz * 0.06);
            // jaw is 0.9 sz, so each diagonal runs corner to corner of a 1.8 sz square around the
            // centre, reaching well beyond the cranium.
            ctx.MoveTo(cx - jaw, cy - jaw);
            ctx.LineTo(cx + jaw, cy + jaw);
            ctx.Stroke();
            ctx.MoveTo(cx + jaw, cy - jaw);
            ctx.LineTo(cx - jaw, cy + jaw);
            ctx.Stroke();
        }
    }
}
