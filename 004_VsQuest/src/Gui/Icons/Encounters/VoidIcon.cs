using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.Icons.Encounters
{
    /// <summary>
    /// Void / rift glyph: an empty ring with a faint core and a thin vertical axis.
    /// </summary>
    [IconKey("encounter:void", "encounter:rift")]
    internal sealed class VoidIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineWidth = System.Math.Max(GuiElement.scaled(1.0), sz * 0.08);
            ctx.LineCap = LineCap.Round;

            // Outer ring suggests "emptiness" without filling it.
            ctx.NewSubPath();
            // The ring's radius is 0.42·sz. The axis below spans ±0.35·sz, so it stays inside the
            // ring.
            ctx.Arc(cx, cy, sz * 0.42, 0, 2 * System.Math.PI);
            ctx.Stroke();

            // Subtle inner dot at half alpha.
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, sz * 0.18, color.WithAlpha(0.5));

            // Minimal pulse indicator (vertical axis thin).
            ctx.MoveTo(cx, cy - sz * 0.35);
            ctx.LineTo(cx, cy + sz * 0.35);
            ctx.Stroke();
        }
    }
}
