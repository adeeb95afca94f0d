/*
 * Two Cairo palettes for a radial menu. Each implements IRadialMenuStyle with the same three
 * calls: DrawSector paints one pie wedge from the centre out to the outer radius, DrawCenterButton
 * paints the round hub, and GetIconColor gives an RGBA icon tint. Both styles draw a sector the
 * same way: a fill chosen by state, then hairline dividers and a rim, then a small ornament near
 * the rim. The first uses a mid-axis tick and an up-arrow hub, and the second uses three grain
 * marks and an hourglass hub. Every step builds a path and then fills or strokes it, which clears
 * the path before the next step begins.
 */
using System;
using ArcanumLib.Gui.RadialMenu;
using Cairo;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// Warden-Style — parchment/gold palette.
    /// 
    /// Uses thin hairline strokes in deep gold/amber on parchment-dark fill.
    /// </summary>
    public class WardenRadialMenuStyle : IRadialMenuStyle
    {
        public string Key => "warden";

        public void DrawSector(Context ctx, float cx, float cy,
            float a0, float a1, bool hovered, bool isActive, bool disabled,
            float outerRadius, float innerRadius)
        {
            // The wedge runs from the centre along an arc from a0 to a1 in radians and back. Cairo
            // draws arcs with increasing angle, which on a screen whose y axis points down is
            // clockwise.
            ctx.MoveTo(cx, cy);
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            ctx.ClosePath();

            // Disabled is checked first, then active, then hovered, so a disabled sector never
            // shows the hover or active colours even when those flags are set.
            if (disabled)
            {
                ctx.SetSourceRGBA(0.08, 0.08, 0.08, 0.82);
                ctx.Fill();
            }
            else if (isActive)
            {
                ctx.SetSourceRGBA(0.40, 0.30, 0.12, 0.90);
                ctx.Fill();
                // Fill uses up the path, so the wedge is built again before the translucent gold
                // overlay goes over the dark base.
                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.90, 0.70, 0.30, 0.30);
                ctx.Fill();
            }
            else if (hovered)
            {
                // Same two-layer fill as the active case, with a darker base and a weaker overlay.
                ctx.SetSourceRGBA(0.22, 0.18, 0.10, 0.92);
                ctx.Fill();
                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.80, 0.60, 0.25, 0.40);
                ctx.Fill();
            }
            else
            {
                ctx.SetSourceRGBA(0.14, 0.11, 0.07, 0.88);
                ctx.Fill();
            }

            // Radial dividers — symmetric hairlines (gold, brighter when active)
            ctx.MoveTo(cx, cy);
            // Each divider is its own subpath from the centre to the rim at that angle. For
            // example, a0 = 0 with outerRadius 100 ends at (cx + 100, cy). Both dividers are
            // stroked together below.
            ctx.LineTo(cx + (float)Math.Cos(a0) * outerRadius, cy + (float)Math.Sin(a0) * outerRadius);
            ctx.MoveTo(cx, cy);
            ctx.LineTo(cx + (float)Math.Cos(a1) * outerRadius, cy + (float)Math.Sin(a1) * outerRadius);
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.22, 0.15, 0.30);
            else if (isActive)
                ctx.SetSourceRGBA(0.92, 0.75, 0.30, 0.80);
            else
                ctx.SetSourceRGBA(0.65, 0.50, 0.25, 0.35);
            ctx.LineWidth = 1.5;
            // Stroke clears the path, so the rim arc that follows has no current point and draws
            // no line from the last divider end.
            ctx.Stroke();

            // Outer ring hairline — amber/gold
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.22, 0.15, 0.35);
            else if (isActive)
                ctx.SetSourceRGBA(0.92, 0.75, 0.30, 0.85);
            else
                ctx.SetSourceRGBA(0.70, 0.55, 0.28, 0.50);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Short tick on the sector's mid axis
            float midA = (a0 + a1) / 2f;
            // The tick runs along the middle angle from outerRadius - 4 in to outerRadius - 10,
            // for example from 96 to 90 when the outer radius is 100.
            float dotR = outerRadius - 4f;
            float dotX = cx + (float)Math.Cos(midA) * dotR;
            float dotY = cy + (float)Math.Sin(midA) * dotR;
            ctx.MoveTo(dotX, dotY);
            ctx.LineTo(cx + (float)Math.Cos(midA) * (dotR - 6f), cy + (float)Math.Sin(midA) * (dotR - 6f));
            // The tick brightens only while hovered and enabled. An active sector that is not
            // hovered keeps the faint 0.15 alpha.
            ctx.SetSourceRGBA(0.75, 0.58, 0.28, (!disabled && hovered) ? 0.60 : 0.15);
            ctx.LineWidth = 1.2;
            ctx.Stroke();
        }

        public void DrawCenterButton(Context ctx, float cx, float cy, float innerRadius)
        {
            // Dark parchment-framed hub with gold hairline ring
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            // The hub is a full circle filled first, so the two rings stroked afterwards sit on
            // top of it.
            ctx.SetSourceRGBA(0.10, 0.08, 0.05, 0.95);
            ctx.Fill();

            // Outer gold ring
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.70, 0.55, 0.28, 0.60);
            ctx.LineWidth = 2;
            ctx.Stroke();

            // Inner gold ring (thin)
            ctx.Arc(cx, cy, innerRadius - 3f, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.55, 0.42, 0.20, 0.35);
            ctx.LineWidth = 1;
            ctx.Stroke();

            // Gold arrow sigil inside the hub
            ctx.SetSourceRGBA(0.88, 0.75, 0.40, 0.85);
            ctx.LineWidth = 2.5;
            ctx.LineCap = LineCap.Round;
            // m scales the arrow with the hub. For innerRadius 40, m = 14, so the shaft runs from
            // cy - 14 to cy + 14 and the head's arms start 8.4 to either side and 4.2 below the
            // tip. Because y grows downward, the tip at cy - m points up.
            float m = innerRadius * 0.35f;
            ctx.MoveTo(cx, cy - m);
            ctx.LineTo(cx, cy + m);
            ctx.MoveTo(cx - m * 0.6f, cy - m * 0.3f);
            ctx.LineTo(cx, cy - m);
            ctx.LineTo(cx + m * 0.6f, cy - m * 0.3f);
            ctx.Stroke();
        }

        public (float r, float g, float b, float a) GetIconColor(bool disabled)
        {
            if (disabled) return (0.35f, 0.35f, 0.35f, 0.50f);
            // Components are in the 0 to 1 range, like the Cairo colours. Disabled icons get a
            // neutral grey at half opacity.
            return (0.90f, 0.78f, 0.45f, 1.0f);
        }
    }

    /// <summary>
    /// Sand-Style — dune / hourglass palette evoking shifting grains and time.
    /// 
    /// Wheat-gold fills with small hourglass grain marks near the rim.
    /// </summary>
    public class SandRadialMenuStyle : IRadialMenuStyle
    {
        public string Key => "sand";

        public void DrawSector(Context ctx, float cx, float cy,
            float a0, float a1, bool hovered, bool isActive, bool disabled,
            float outerRadius, float innerRadius)
        {
            ctx.MoveTo(cx, cy);
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            ctx.ClosePath();

            if (disabled)
            {
                ctx.SetSourceRGBA(0.08, 0.07, 0.05, 0.82);
                ctx.Fill();
            }
            else if (isActive)
            {
                ctx.SetSourceRGBA(0.45, 0.35, 0.14, 0.92);
                ctx.Fill();
                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.95, 0.80, 0.35, 0.30);
                ctx.Fill();
            }
            else if (hovered)
            {
                ctx.SetSourceRGBA(0.25, 0.19, 0.10, 0.92);
                ctx.Fill();
                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.90, 0.72, 0.30, 0.40);
                ctx.Fill();
            }
            else
            {
                ctx.SetSourceRGBA(0.16, 0.12, 0.07, 0.88);
                ctx.Fill();
            }

            // Radial dividers — symmetric hairlines (gold, brighter when active)
            ctx.MoveTo(cx, cy);
            ctx.LineTo(cx + (float)Math.Cos(a0) * outerRadius, cy + (float)Math.Sin(a0) * outerRadius);
            ctx.MoveTo(cx, cy);
            ctx.LineTo(cx + (float)Math.Cos(a1) * outerRadius, cy + (float)Math.Sin(a1) * outerRadius);
            // The dividers and rim follow the same steps as the warden style, in warmer wheat
            // tones.
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.20, 0.12, 0.30);
            else if (isActive)
                ctx.SetSourceRGBA(0.95, 0.82, 0.35, 0.80);
            else
                ctx.SetSourceRGBA(0.75, 0.58, 0.25, 0.35);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Outer ring hairline
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.20, 0.12, 0.35);
            else if (isActive)
                ctx.SetSourceRGBA(0.95, 0.82, 0.35, 0.85);
            else
                ctx.SetSourceRGBA(0.78, 0.60, 0.28, 0.50);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Grain marks inside the wedge for a "dune grain" feel.
            ctx.SetSourceRGBA(0.85, 0.68, 0.30, (!disabled && hovered) ? 0.55 : 0.15);
            // The grain colour is set once and reused by every stroke in the loop, since stroking
            // does not reset the source.
            ctx.LineWidth = 1.0;
            for (int i = 0; i < 3; i++)
            {
                // The three marks sit at 25%, 50% and 75% of the span, each at radius outerRadius
                // - 4. For example, a0 = 0 and a1 = π/2 give angles π/8, π/4 and 3π/8.
                float s = a0 + (a1 - a0) * (0.25f + i * 0.25f);
                float r = outerRadius - 4f;
                float gx = cx + (float)Math.Cos(s) * r;
                float gy = cy + (float)Math.Sin(s) * r;
                // With sz = 2.8, each mark has a vertical line from gy - 1.68 to gy + 2.24, a bar
                // from gx - 1.12 to gx + 1.12, and a half circle of radius 0.98 centred at gy -
                // 1.4.
                float sz = 2.8f;
                // Small hourglass mark per cluster
                ctx.MoveTo(gx, gy - sz * 0.6f);
                ctx.LineTo(gx, gy + sz * 0.8f);
                ctx.Stroke();
                ctx.MoveTo(gx - sz * 0.4f, gy);
                ctx.LineTo(gx + sz * 0.4f, gy);
                // Stroking before the arc clears the current point. Without it, Cairo would join
                // the bar's end to the half circle with a straight line.
                ctx.Stroke();
                // With y pointing down, angles 0 to π sweep through the bottom, so only the lower
                // half of the small circle is drawn.
                ctx.Arc(gx, gy - sz * 0.5f, sz * 0.35f, 0, Math.PI);
                ctx.Stroke();
            }
        }

        public void DrawCenterButton(Context ctx, float cx, float cy, float innerRadius)
        {
            // Dark parchment-framed hub
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.12, 0.09, 0.05, 0.95);
            ctx.Fill();

            // Outer gold ring
            ctx.Arc(cx, cy, innerRadius, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.85, 0.68, 0.28, 0.65);
            ctx.LineWidth = 2;
            ctx.Stroke();

            // Inner gold ring (thin)
            ctx.Arc(cx, cy, innerRadius - 3f, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.70, 0.55, 0.22, 0.40);
            ctx.LineWidth = 1;
            ctx.Stroke();

            // Hourglass sigil (gold/wheat)
            ctx.SetSourceRGBA(0.95, 0.80, 0.38, 0.90);
            ctx.LineWidth = 2.5;
            ctx.LineCap = LineCap.Round;
            // Round joins soften the point where the lobe's two curves meet.
            ctx.LineJoin = LineJoin.Round;

            // Sigil geometry
            float topY = cy - innerRadius * 0.25f;
            float midY = cy + innerRadius * 0.05f;
            float botY = cy + innerRadius * 0.35f;
            float halfW = innerRadius * 0.22f;
            float halfH = innerRadius * 0.32f;

            // Top lobe
            ctx.MoveTo(cx, topY - halfH * 0.6f);
            // The first curve traces the lobe's right side down to its lower point, and the second
            // traces the left side back up to the starting top point.
            ctx.CurveTo(cx + halfW, topY - halfH * 0.3f, cx + halfW, topY + halfH * 0.2f, cx, topY + halfH * 0.5f);
            ctx.CurveTo(cx - halfW, topY + halfH * 0.2f, cx - halfW, topY - halfH * 0.3f, cx, topY - halfH * 0.6f);
            ctx.ClosePath();
            ctx.Stroke();

            // Cross bar
            ctx.MoveTo(cx - innerRadius * 0.25f, midY);
            ctx.LineTo(cx + innerRadius * 0.25f, midY);
            ctx.Stroke();

            // Vertical stem and base bar
            ctx.MoveTo(cx, topY - halfH * 0.6f);
            // The stem starts at the lobe's top point, so it runs through the lobe and the
            // crossbar down to the base bar.
            ctx.LineTo(cx, botY);
            ctx.Stroke();
            ctx.MoveTo(cx - innerRadius * 0.18f, botY);
            ctx.LineTo(cx + innerRadius * 0.18f, botY);
            ctx.Stroke();

            // Necking dot
            ctx.Arc(cx, topY, innerRadius * 0.05f, 0, Math.PI * 2);
            // The dot is filled with the sigil colour set earlier, at radius innerRadius × 0.05,
            // for example 2 units when innerRadius is 40.
            ctx.Fill();
        }

        public (float r, float g, float b, float a) GetIconColor(bool disabled)
        {
            if (disabled) return (0.35f, 0.35f, 0.35f, 0.50f);
            // Same disabled grey as the warden style. Only the enabled tint differs, to a warmer
            // wheat gold.
            return (0.95f, 0.80f, 0.40f, 1.0f);
        }
    }
}
