/*
 * Draws an ankh in the given colour: a ring on top, a vertical stem and a crossbar, each stroked
 * as its own path. The colour, width and round cap it sets stay on the context afterward.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Ankh silhouette, the iconic Egyptian symbol of life.
    /// </summary>
    [IconKey("encounter:ankh", "encounter:alive-players")]
    internal sealed class AnkhIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // The ring has a radius of 0.28 sz and is centred 0.25 sz above cy, so it reaches down
            // to cy + 0.03 sz. The stem starts at cy − 0.1 sz, inside the ring.
            double loopR = sz * 0.28;
            double stemTop = cy - sz * 0.1;
            double stemBot = cy + sz * 0.45;
            double horizW = sz * 0.35;

            // Stroke color.
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // The width is 8% of sz but never less than GuiElement.scaled(1.2), so small icons
            // keep a visible stroke.
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.2), sz * 0.08);
            ctx.LineCap = LineCap.Round;

            // Loop at top (circle).
            ctx.NewSubPath();
            // The ring is stroked alone, and that Stroke leaves no current point for the stem's
            // MoveTo to join.
            ctx.Arc(cx, cy - sz * 0.25, loopR, 0, 2 * System.Math.PI);
            ctx.Stroke();
            // Stem.
            ctx.MoveTo(cx, stemTop);
            ctx.LineTo(cx, stemBot);
            ctx.Stroke();
            // Horizontal cross-bar.
            ctx.MoveTo(cx - horizW, cy + sz * 0.05);
            // The crossbar at cy + 0.05 sz spans ±0.35 sz. It crosses the stem just below the
            // ring's lowest point at cy + 0.03 sz.
            ctx.LineTo(cx + horizW, cy + sz * 0.05);
            ctx.Stroke();
        }
    }
}
