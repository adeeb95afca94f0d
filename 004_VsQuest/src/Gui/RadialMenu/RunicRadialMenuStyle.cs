/*
 * Draws a radial menu theme with full pie-wedge sectors in dark purple-tinted tones and a
 * diamond-marked center button. DrawSector chooses a base fill by state, with disabled taking
 * priority over active and active over hovered, and adds a translucent purple overlay for active
 * and a blue one for hovered sectors. It then strokes both radial edges, the outer arc and three
 * short radial ticks that brighten only for hovered, enabled sectors. GetIconColor tints icons
 * grey when disabled and pale blue-white otherwise.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.RadialMenu;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// Runic style radial menu - ancient stone/carved rune aesthetic
    /// </summary>
    public class RunicRadialMenuStyle : IRadialMenuStyle
    {
        public string Key => "runic";

        public void DrawSector(Cairo.Context ctx, float cx, float cy, float a0, float a1,
            bool hovered, bool isActive, bool disabled,
            float outerRadius, float innerRadius)
        {
            // Each sector has a slightly darker border line at edges (carved rock)
            // Fill: subtle purple-tinted stone

            ctx.MoveTo(cx, cy);
            // Starting at the center makes the filled shape a full pie slice out to outerRadius.
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            ctx.ClosePath();

            if (disabled)
            {
                ctx.SetSourceRGBA(0.08f, 0.08f, 0.08f, 0.85f);
                ctx.Fill();
            }
            else if (isActive)
            {
                ctx.SetSourceRGBA(0.35f, 0.22f, 0.45f, 0.9f);
                ctx.Fill();

                // Glow outline
                ctx.MoveTo(cx, cy);
                // Fill clears the path, so the wedge is traced again before the glow overlay.
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.6f, 0.4f, 0.8f, 0.3f);
                ctx.Fill();
            }
            else if (hovered)
            {
                ctx.SetSourceRGBA(0.2f, 0.16f, 0.22f, 0.92f);
                ctx.Fill();

                // Cool rune highlight on hover
                ctx.MoveTo(cx, cy);
                // Same rebuild for the hover overlay, a cooler blue laid over the dark base.
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.45f, 0.55f, 0.75f, 0.4f);
                ctx.Fill();
            }
            else
            {
                ctx.SetSourceRGBA(0.12f, 0.1f, 0.14f, 0.88f);
                ctx.Fill();
            }

            // Different border per state - like a carved rune outline
            ctx.MoveTo(cx, cy);
            // The two radial edges are separate subpaths stroked together in one call with a
            // state-dependent color.
            ctx.LineTo(cx + (float)Math.Cos(a0) * outerRadius, cy + (float)Math.Sin(a0) * outerRadius);
            ctx.MoveTo(cx, cy);
            ctx.LineTo(cx + (float)Math.Cos(a1) * outerRadius, cy + (float)Math.Sin(a1) * outerRadius);

            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.25, 0.25, 0.3);
            else if (isActive)
                ctx.SetSourceRGBA(0.7, 0.5, 0.9, 0.8);
            else
                ctx.SetSourceRGBA(0.4, 0.45, 0.6, 0.35);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Outer arc - energized pattern
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            // The previous Stroke cleared the path, so the rim arc starts fresh; its color again
            // follows disabled, then active, then the default.
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.25, 0.25, 0.35);
            else if (isActive)
                ctx.SetSourceRGBA(0.7, 0.5, 0.9, 0.85);
            else
                ctx.SetSourceRGBA(0.5, 0.55, 0.7, 0.5);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Rune mark inside sector - a small tick at 25%, 50%, 75% of sector
            float markRadius = outerRadius - 4;
            // Ticks sit at 25, 50 and 75 percent of the span; e.g. a0 = 0 and a1 = 0.8 rad give
            // 0.2, 0.4 and 0.6.
            for (int k = 0; k < 3; k++)
            {
                float faction = (0.25f + k * 0.25f);
                float runeAngle = a0 + (a1 - a0) * faction;
                float rx = cx + (float)Math.Cos(runeAngle) * markRadius;
                float ry = cy + (float)Math.Sin(runeAngle) * markRadius;
                float off = 5f;
                // Each tick is a straight 5 px radial line running inward from 4 px inside the
                // rim.
                float px = cx + (float)Math.Cos(runeAngle) * (markRadius - off);
                float py = cy + (float)Math.Sin(runeAngle) * (markRadius - off);
                ctx.MoveTo(rx, ry);
                ctx.LineTo(px, py);
            }
            // All ticks share one stroke, at alpha 0.6 when hovered and enabled and 0.15
            // otherwise.
            ctx.SetSourceRGBA(0.5, 0.55, 0.7, (!disabled && hovered) ? 0.6 : 0.15);
            ctx.LineWidth = 1.0;
            ctx.Stroke();
        }

        public void DrawCenterButton(Cairo.Context ctx, float cx, float cy,
            float innerRadius)
        {
            // Center stone with carved border
            ctx.Arc(cx, cy, innerRadius, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.08f, 0.06f, 0.1f, 0.95f);
            ctx.Fill();

            // Carved stone border
            ctx.Arc(cx, cy, innerRadius, 0, 2 * Math.PI);
            // A new arc is traced for the border because the Fill above cleared the disc path.
            ctx.SetSourceRGBA(0.45f, 0.5f, 0.65f, 0.6f);
            ctx.LineWidth = 2;
            ctx.Stroke();

            // Inner ring
            ctx.Arc(cx, cy, innerRadius - 3, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.35f, 0.4f, 0.55f, 0.35f);
            ctx.LineWidth = 1;
            ctx.Stroke();

            // Draw diamond symbol - carved rune
            ctx.SetSourceRGBA(0.7f, 0.72f, 0.8f, 0.85f);
            ctx.LineWidth = 2;
            ctx.LineCap = Cairo.LineCap.Round;

            // Diamond vertices sit 35 percent of the button radius from center, e.g. 11.2 px for
            // innerRadius 32.
            float plusSize = innerRadius * 0.35f;

            ctx.MoveTo(cx, cy - plusSize);
            ctx.LineTo(cx + plusSize, cy);
            ctx.LineTo(cx, cy + plusSize);
            ctx.LineTo(cx - plusSize, cy);
            // ClosePath joins the last vertex back to the top so the diamond outline has no open
            // corner.
            ctx.ClosePath();
            ctx.Stroke();

            // Small stone dot at the center
            ctx.Arc(cx, cy, plusSize * 0.2f, 0, 2 * Math.PI);
            // The center dot's radius is a fifth of the diamond size.
            ctx.SetSourceRGBA(0.5f, 0.55f, 0.7f, 0.6f);
            ctx.Fill();
        }

        public (float r, float g, float b, float a) GetIconColor(bool disabled)
        {
            // Disabled icons are grey at half opacity; enabled ones are opaque pale blue-white.
            if (disabled)
                return (0.35f, 0.35f, 0.35f, 0.5f);
            return (0.8f, 0.82f, 0.9f, 1.0f);
        }
    }
}
