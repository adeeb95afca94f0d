/*
 * Draws a bar with a short stub below it and four uprights rising from it, each with a filled dot
 * partway up and an outward hook at its tip.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:grab")]
internal sealed class GrabIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        ctx.MoveTo(cx - sz * 0.14f, cy + sz * 0.18f);
        ctx.LineTo(cx + sz * 0.14f, cy + sz * 0.18f);
        ctx.Stroke();

        ctx.MoveTo(cx, cy + sz * 0.18f);
        ctx.LineTo(cx, cy + sz * 0.26f);
        ctx.Stroke();

        // Offsets are symmetric, and the inner pair reaches higher (-0.28sz) than the outer pair
        // (-0.22sz).
        double[] fingerDx = { -0.16f, -0.06f, 0.06f, 0.16f };
        double[] tipY = { -0.22f, -0.28f, -0.28f, -0.22f };
        for (int i = 0; i < 4; i++)
        {
            double x = cx + sz * fingerDx[i];
            double tipYabs = cy + sz * tipY[i];
            double baseY = cy + sz * 0.02f;
            double attachY = cy + sz * 0.18f;

            ctx.MoveTo(x, attachY);
            ctx.LineTo(x, baseY);
            ctx.Stroke();

            ctx.Arc(x, baseY, sz * 0.018f, 0, Math.PI * 2);
            ctx.Fill();

            // Fill clears the path and current point, so the upper segment needs its own MoveTo.
            ctx.MoveTo(x, baseY);
            ctx.LineTo(x, tipYabs);
            ctx.Stroke();

            // Negative offsets hook left, positive ones right; a zero offset would give a
            // zero-length hook.
            double hookDir = fingerDx[i] < 0 ? -1 : fingerDx[i] > 0 ? 1 : 0;
            ctx.MoveTo(x, tipYabs);
            ctx.LineTo(x + sz * 0.03f * hookDir, tipYabs + sz * 0.04f);
            ctx.Stroke();
        }
    }
}
