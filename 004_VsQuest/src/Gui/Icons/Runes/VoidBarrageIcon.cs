using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.Runes;

/// <summary>
/// "VOID BARRAGE": zigzag bolts radiating from a void core inside a ring,
/// readable as a burst of projectiles at a glance.
/// </summary>
[IconKey("vsquest:voidbarrage")]
internal sealed class VoidBarrageIcon : VectorIconBase
{
    /// <summary>
    /// Tint unused; ring, bolts and fills use the current source colour.
    /// </summary>
    public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
    {
        // Outer ring.
        ctx.Arc(cx, cy, sz * 0.26, 0, Math.PI * 2);
        ctx.Stroke();

        // Six bolts fanning out from the core.
        for (int i = 0; i < 6; i++)
        {
            // Bolts at 60° steps offset 15°, the same layout as the repulse rays.
            double ang = i * (Math.PI / 3) + Math.PI / 12;
            double innerR = sz * 0.10;
            double outerR = sz * 0.24;
            // midR = 0.17·sz. The perpendicular kink alternates sign by index, so neighbouring
            // bolts zigzag opposite ways.
            double midR = (innerR + outerR) * 0.5;
            double perp = ang + Math.PI / 2;
            double flick = sz * 0.03 * ((i % 2 == 0) ? 1 : -1);

            ctx.MoveTo(cx + (float)Math.Cos(ang) * innerR, cy + (float)Math.Sin(ang) * innerR);
            ctx.LineTo(cx + (float)Math.Cos(ang) * midR + (float)Math.Cos(perp) * flick,
                       cy + (float)Math.Sin(ang) * midR + (float)Math.Sin(perp) * flick);
            ctx.LineTo(cx + (float)Math.Cos(ang) * outerR, cy + (float)Math.Sin(ang) * outerR);
            ctx.Stroke();
        }

        // Filled core, then small dots between the bolts.
        ctx.Arc(cx, cy, sz * 0.08, 0, Math.PI * 2);
        // Core radius 0.08·sz sits just inside the bolts' 0.10·sz inner end, leaving a small gap.
        ctx.Fill();

        for (int i = 0; i < 6; i++)
        {
            // Dots offset 30° from the bolt grid, half way between each pair of bolts, at radius
            // 0.20·sz.
            double ang = i * (Math.PI / 3) + Math.PI / 6;
            double r = sz * 0.20;
            ctx.Arc(cx + (float)Math.Cos(ang) * r, cy + (float)Math.Sin(ang) * r, sz * 0.015, 0, Math.PI * 2);
            ctx.Fill();
        }
    }
}
