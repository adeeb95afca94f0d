/*
 * Paints a rune-core glyph from the given tint: a faint aura disc, a brightened ring of radius
 * 0.6·r, a zigzag crossing the ring from edge to edge, and a dark dot at the centre.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.RuneCores
{
    [IconKey("vsquest:rune-core-voidrift")]
    internal sealed class VoidEchoIcon : VectorIconBase
    {
        public override void DrawColored(Context ctx, double cx, double cy, double r, RGBA c)
        {
            ctx.SetSourceRGBA(c.R, c.G, c.B, c.A * 0.10);
            ctx.Arc(cx, cy, r * 0.8, 0, System.Math.PI * 2);
            ctx.Fill();
            ctx.SetSourceRGBA(c.R * 1.2, c.G * 1.2, c.B * 1.2, c.A * 0.85);
            ctx.LineWidth = r * 0.06;
            ctx.Arc(cx, cy, r * 0.6, 0, System.Math.PI * 2);
            ctx.Stroke();
            ctx.LineWidth = r * 0.04;
            // The zigzag starts and ends on the ring at (cx∓0.6·r, cy), bending 0.08·r up and then
            // 0.06·r down between.
            ctx.MoveTo(cx - r * 0.6, cy);
            ctx.LineTo(cx - r * 0.2, cy - r * 0.08);
            ctx.LineTo(cx + r * 0.15, cy + r * 0.06);
            ctx.LineTo(cx + r * 0.6, cy);
            ctx.Stroke();
            // Channel factors of 0.3 darken the dot, while it keeps the full given alpha.
            ctx.SetSourceRGBA(c.R * 0.3, c.G * 0.3, c.B * 0.3, c.A);
            ctx.Arc(cx, cy, r * 0.1, 0, System.Math.PI * 2);
            ctx.Fill();
        }
    }
}
