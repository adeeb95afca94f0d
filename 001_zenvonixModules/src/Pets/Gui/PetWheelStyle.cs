using System;
using ArcanumLib.Gui.RadialMenu;
using Cairo;

namespace zenvonix.Modules.Pets.Gui
{
    // Radial menu style for the pet wheel: neutral ring fill with a hover step
    // and a light border, an arc band on the active sector, and a paw in the
    // centre button.
    public class PetWheelStyle : DefaultRadialMenuStyle
    {
        /// <summary>
        /// Angular gap in radians trimmed from each end of a sector, leaving a visible seam between
        /// neighbours.
        /// </summary>
        private const float Gap = 0.028f;

        // ring sector path: outer arc inset by the gap, inner arc back with
        // the gap scaled to the inner radius
        private static void RingPath(Context ctx, float cx, float cy,
            float a0, float a1, float ri, float ro)
        {
            // Scales the gap so the seam has about the same width at the inner arc as at the
            // outer; Max guards against division by zero or tiny radii. For example ro = 100 and
            // ri = 50 give gi = 0.056.
            float gi = Gap * ro / System.Math.Max(ri, 1f);
            ctx.NewPath();
            ctx.Arc(cx, cy, ro, a0 + Gap, a1 - Gap);
            ctx.ArcNegative(cx, cy, ri, a1 - gi, a0 + gi);
            ctx.ClosePath();
        }

        public override void DrawSector(Context ctx, float cx, float cy, float a0, float a1,
            bool hovered, bool isActive, bool disabled, float outerRadius, float innerRadius)
        {
            // The ring is drawn narrower than the hit area: 14 px off the inner edge and 4 px off
            // the outer edge.
            float ri = innerRadius + 14f;
            float ro = outerRadius - 4f;
            RingPath(ctx, cx, cy, a0, a1, ri, ro);

            // neutral ring; disabled, hovered and active get their own fill
            if (disabled) ctx.SetSourceRGBA(0.09, 0.09, 0.10, 0.8);
            else if (hovered) ctx.SetSourceRGBA(0.22, 0.23, 0.26, 0.94);
            else if (isActive) ctx.SetSourceRGBA(0.16, 0.17, 0.19, 0.92);
            else ctx.SetSourceRGBA(0.10, 0.11, 0.13, 0.88);
            // FillPreserve keeps the path, so the border stroke below follows the same outline.
            ctx.FillPreserve();

            // Border brightness follows the same priority as the fill, except that an active
            // sector keeps the neutral border.
            if (disabled) ctx.SetSourceRGBA(1, 1, 1, 0.10);
            else if (hovered) ctx.SetSourceRGBA(0.92, 0.93, 0.95, 0.6);
            else ctx.SetSourceRGBA(0.90, 0.91, 0.94, 0.16);
            ctx.LineWidth = 1;
            ctx.Stroke();

            // active sector: arc band just outside the inner edge
            if (isActive && !disabled)
            {
                ctx.NewPath();
                // Triple gap keeps the band ends well inside the sector edges; it is drawn 3 px
                // outside the inner ring radius.
                ctx.Arc(cx, cy, ri + 3f, a0 + Gap * 3f, a1 - Gap * 3f);
                ctx.SetSourceRGBA(0.92, 0.93, 0.95, 0.75);
                ctx.LineWidth = 2;
                ctx.LineCap = LineCap.Round;
                ctx.Stroke();
            }
        }

        public override void DrawCenterButton(Context ctx, float cx, float cy, float innerRadius)
        {
            ctx.NewPath();
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.08, 0.09, 0.10, 0.96);
            ctx.FillPreserve();
            ctx.SetSourceRGBA(0.90, 0.91, 0.94, 0.30);
            // The paw is scaled to 0.46 of the inner radius and nudged 1.5 px down, so the palm
            // below the beans looks centred.
            ctx.LineWidth = 1.2f;
            ctx.Stroke();

            // paw in the centre
            DrawPaw(ctx, cx, cy + 1.5f, innerRadius * 0.46f);
        }

        public override (float, float, float, float) GetIconColor(bool disabled) =>
            disabled ? (0.45f, 0.45f, 0.47f, 0.55f) : (0.9f, 0.91f, 0.94f, 1f);

        public static void DrawPaw(Context ctx, float cx, float cy, float s)
        {
            ctx.SetSourceRGBA(0.86, 0.87, 0.90, 0.9);

            // palm first, toe beans on top
            ctx.Save();
            // The palm is a unit circle scaled into an ellipse; the path is built under the scale,
            // and Restore comes before Fill so fill settings use the unscaled matrix.
            ctx.Translate(cx, cy + s * 0.5f);
            ctx.Scale(s * 0.62f, s * 0.5f);
            ctx.NewPath();
            ctx.Arc(0, 0, 1, 0, MathF.PI * 2);
            ctx.Restore();
            ctx.Fill();

            // Bean offsets are in units of s, two outer and two higher inner ones above the palm.
            var beans = new (float dx, float dy)[]
            {
                (-0.95f, -0.05f), (-0.33f, -0.62f), (0.33f, -0.62f), (0.95f, -0.05f)
            };
            foreach (var b in beans)
            {
                ctx.NewPath();
                ctx.Arc(cx + b.dx * s, cy + b.dy * s, s * 0.23f, 0, MathF.PI * 2);
                ctx.Fill();
            }
        }
    }
}
