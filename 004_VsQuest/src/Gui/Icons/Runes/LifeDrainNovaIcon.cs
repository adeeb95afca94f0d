/*
 * Draws a dome, a three-sided box beneath it, two filled dots and three zigzag drips, in the
 * context's current source.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:lifedrainnova")]
internal sealed class LifeDrainNovaIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // π to 2π passes through 3π/2, which is the top with y pointing down, so this is the upper
        // half of a 0.16sz circle.
        ctx.Arc(cx, cy - sz * 0.04f, sz * 0.16f, MathF.PI, 2 * MathF.PI);
        ctx.Stroke();

        ctx.MoveTo(cx - sz * 0.10f, cy + sz * 0.04f);
        ctx.LineTo(cx - sz * 0.10f, cy + sz * 0.14f);
        ctx.LineTo(cx + sz * 0.10f, cy + sz * 0.14f);
        ctx.LineTo(cx + sz * 0.10f, cy + sz * 0.04f);
        ctx.Stroke();

        ctx.Arc(cx - sz * 0.06f, cy - sz * 0.06f, sz * 0.04f, 0, Math.PI * 2);
        ctx.Fill();
        ctx.Arc(cx + sz * 0.06f, cy - sz * 0.06f, sz * 0.04f, 0, Math.PI * 2);
        ctx.Fill();

        for (int i = 0; i < 3; i++)
        {
            // Drips sit at -0.08sz, 0 and 0.08sz, each zigzagging from 0.16sz to 0.26sz below
            // centre.
            double dx = cx + sz * (-0.08f + i * 0.08f);
            ctx.MoveTo(dx, cy + sz * 0.16f);
            ctx.LineTo(dx + sz * 0.02f, cy + sz * 0.22f);
            ctx.LineTo(dx - sz * 0.02f, cy + sz * 0.26f);
            ctx.Stroke();
        }
    }
}
