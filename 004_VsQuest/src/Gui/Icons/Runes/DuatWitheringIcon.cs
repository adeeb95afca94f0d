/*
 * Draws a loop above a cross-bar and stem, then strokes a jagged line across them, all in the
 * context's current source.
 */
using System;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

[ArcanumLib.Gui.Icons.IconKey("vsquest:duatstaffwithering")]
internal sealed class DuatWitheringIcon : ArcanumLib.Gui.Icons.VectorIconBase
{
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Scaling inside Save/Restore stretches the loop to 0.11sz by 0.1375sz around cy - 0.15sz
        // while the stroke width stays unscaled.
        ctx.Save();
        ctx.Translate(cx, cy - sz * 0.15);
        ctx.Scale(1.0, 1.25);
        ctx.Arc(0, 0, sz * 0.11, 0, Math.PI * 2);
        ctx.Restore();
        ctx.Stroke();
        ctx.MoveTo(cx - sz * 0.22, cy + sz * 0.02);
        ctx.LineTo(cx + sz * 0.22, cy + sz * 0.02);
        ctx.MoveTo(cx, cy + sz * 0.0);
        ctx.LineTo(cx, cy + sz * 0.32);
        ctx.Stroke();

        ctx.MoveTo(cx + sz * 0.1, cy - sz * 0.30);
        ctx.LineTo(cx - sz * 0.03, cy - sz * 0.12);
        ctx.LineTo(cx + sz * 0.06, cy + sz * 0.02);
        ctx.LineTo(cx - sz * 0.04, cy + sz * 0.18);
        ctx.Stroke();
    }
}
