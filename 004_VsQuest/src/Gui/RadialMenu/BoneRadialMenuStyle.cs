/*
 * Draws one visual theme for a radial menu through the IRadialMenuStyle contract: a filled pie
 * wedge per sector, a round center button, and the icon tint. DrawSector picks a fill from the
 * disabled, active, hovered or idle state in that priority, then strokes the two radial edges, the
 * outer arc and three short tick marks. DrawCenterButton paints a filled disc with two rings, an X
 * and four small circles at the X's ends. GetIconColor returns a grey, half-transparent tint when
 * disabled and an off-white one otherwise.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.RadialMenu;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// Bone style radial menu - primitive/tribal aesthetic
    /// </summary>
    public class BoneRadialMenuStyle : IRadialMenuStyle
    {
        public string Key => "bone";

        public void DrawSector(Cairo.Context ctx, float cx, float cy, float a0, float a1,
            bool hovered, bool isActive, bool disabled,
            float outerRadius, float innerRadius)
        {
            // Like bone rings - earthy brown with tribal carving look

            ctx.MoveTo(cx, cy);
            // The path starts at the center, so the filled area is a full pie slice from the
            // center out to outerRadius.
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            ctx.ClosePath();

            // Disabled wins over active and hovered, and active wins over hovered, because the
            // checks run in that order.
            if (disabled)
            {
                ctx.SetSourceRGBA(0.1f, 0.09f, 0.08f, 0.8f);
                ctx.Fill();
            }
            else if (isActive)
            {
                ctx.SetSourceRGBA(0.45f, 0.4f, 0.32f, 0.9f);
                ctx.Fill();

                // Cairo's Fill clears the path, so the wedge is traced again before the
                // translucent light overlay is laid over the base color.
                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.9f, 0.85f, 0.7f, 0.3f);
                ctx.Fill();
            }
            else if (hovered)
            {
                ctx.SetSourceRGBA(0.25f, 0.22f, 0.18f, 0.92f);
                ctx.Fill();

                ctx.MoveTo(cx, cy);
                ctx.Arc(cx, cy, outerRadius, a0, a1);
                ctx.ClosePath();
                ctx.SetSourceRGBA(0.8f, 0.75f, 0.6f, 0.35f);
                ctx.Fill();
            }
            else
            {
                ctx.SetSourceRGBA(0.15f, 0.13f, 0.1f, 0.88f);
                ctx.Fill();
            }

            // Carved border
            ctx.MoveTo(cx, cy);
            // Straight edges from the center to the rim at both sector angles, stroked together in
            // one call.
            ctx.LineTo(cx + (float)Math.Cos(a0) * outerRadius, cy + (float)Math.Sin(a0) * outerRadius);
            ctx.MoveTo(cx, cy);
            ctx.LineTo(cx + (float)Math.Cos(a1) * outerRadius, cy + (float)Math.Sin(a1) * outerRadius);

            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.23, 0.2, 0.3);
            else if (isActive)
                ctx.SetSourceRGBA(0.95, 0.9, 0.75, 0.8);
            else
                ctx.SetSourceRGBA(0.7, 0.65, 0.55, 0.4);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // The previous Stroke cleared the path, so this arc begins a fresh outline along the
            // rim.
            ctx.Arc(cx, cy, outerRadius, a0, a1);
            if (disabled)
                ctx.SetSourceRGBA(0.25, 0.23, 0.2, 0.35);
            else if (isActive)
                ctx.SetSourceRGBA(0.95, 0.9, 0.75, 0.85);
            else
                ctx.SetSourceRGBA(0.75, 0.7, 0.58, 0.5);
            ctx.LineWidth = 1.5;
            ctx.Stroke();

            // Carved tribal mark - like 3 lines/dots
            float markRadius = outerRadius - 4;
            // Places marks at 25, 50 and 75 percent of the sector span; e.g. a0 = 0 and a1 = 1.2
            // rad give angles 0.3, 0.6 and 0.9.
            for (int k = 0; k < 3; k++)
            {
                float faction = 0.25f + k * 0.25f;
                float boneAngle = a0 + (a1 - a0) * faction;
                float bx = cx + (float)Math.Cos(boneAngle) * markRadius;
                float by = cy + (float)Math.Sin(boneAngle) * markRadius;
                ctx.MoveTo(bx, by);
                // Each mark runs 3 px inward from 4 px inside the rim, then bends to 6 px inward
                // at an angle 0.05 rad further along.
                ctx.LineTo(cx + (float)Math.Cos(boneAngle) * (markRadius - 3), cy + (float)Math.Sin(boneAngle) * (markRadius - 3));
                // Second tick slightly offset
                ctx.LineTo(cx + (float)Math.Cos(boneAngle + 0.05f) * (markRadius - 6), cy + (float)Math.Sin(boneAngle + 0.05f) * (markRadius - 6));
            }
            // All marks share one stroke; they stand out only when hovered and enabled (alpha
            // 0.55) and stay faint at 0.15 otherwise.
            ctx.SetSourceRGBA(0.8, 0.75, 0.62, (!disabled && hovered) ? 0.55 : 0.15);
            ctx.LineWidth = 1.0;
            ctx.Stroke();
        }

        public void DrawCenterButton(Cairo.Context ctx, float cx, float cy,
            float innerRadius)
        {
            // Center - carved bone button
            ctx.Arc(cx, cy, innerRadius, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.1f, 0.09f, 0.07f, 0.95f);
            ctx.Fill();

            // The disc is traced again for the outline because the Fill above cleared the path.
            ctx.Arc(cx, cy, innerRadius, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.75, 0.7, 0.58, 0.6);
            ctx.LineWidth = 2;
            ctx.Stroke();

            // Inner carved ring
            ctx.Arc(cx, cy, innerRadius - 3, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.6, 0.55, 0.45, 0.35);
            ctx.LineWidth = 1;
            ctx.Stroke();

            // Cross symbol - bone carved
            ctx.SetSourceRGBA(0.9, 0.85, 0.72, 0.85);
            ctx.LineWidth = 2.5;
            // Round caps stay set on the context after this method returns, since no state is
            // saved or restored here.
            ctx.LineCap = Cairo.LineCap.Round;
            // The X reaches 35 percent of the button radius from center on each axis; e.g.
            // innerRadius 40 gives crossSize 14 and corner circles of radius 3.5.
            float crossSize = innerRadius * 0.35f;

            ctx.MoveTo(cx - crossSize, cy - crossSize);
            ctx.LineTo(cx + crossSize, cy + crossSize);
            ctx.MoveTo(cx + crossSize, cy - crossSize);
            ctx.LineTo(cx - crossSize, cy + crossSize);
            ctx.Stroke();

            // Small bone circles at the corners
            float dotR = crossSize * 0.25f;
            // The four circles are added to one path and filled with a single call.
            ctx.Arc(cx - crossSize, cy - crossSize, dotR, 0, 2 * Math.PI);
            ctx.Arc(cx + crossSize, cy + crossSize, dotR, 0, 2 * Math.PI);
            ctx.Arc(cx + crossSize, cy - crossSize, dotR, 0, 2 * Math.PI);
            ctx.Arc(cx - crossSize, cy + crossSize, dotR, 0, 2 * Math.PI);
            ctx.SetSourceRGBA(0.8, 0.75, 0.62, 0.5);
            ctx.Fill();
        }

        public (float r, float g, float b, float a) GetIconColor(bool disabled)
        {
            // Disabled icons are grey at half opacity; enabled ones are near white and fully
            // opaque.
            if (disabled)
                return (0.35f, 0.35f, 0.35f, 0.5f);
            return (0.95f, 0.92f, 0.88f, 1.0f);
        }
    }
}
