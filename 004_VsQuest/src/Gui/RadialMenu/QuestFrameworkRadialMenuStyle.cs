/*
 * Draws a radial menu theme whose sectors are separated ring segments rather than full pie wedges,
 * leaving a margin between the center button and the ring. SectorPath builds each segment with a
 * fixed pixel gap at both radii, and DrawSector fills it in layers: a shifted shadow, a vertical
 * gradient body, an optional gold radial glow for hovered or active sectors, a state-colored
 * border and a faint inner rim line. DrawCenterButton uses the same shadow, gradient and gold ring
 * approach before drawing an X. FillPreserve lets one path serve a fill, a glow and a stroke in
 * turn.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using ArcanumLib.Gui.RadialMenu;

namespace VsQuest.Gui.RadialMenu
{
    /// <summary>
    /// QuestFramework parchment & ink themed radial menu style.
    /// Dark parchment radial dial with a gold hover glow.
    /// </summary>
    public class QuestFrameworkRadialMenuStyle : IRadialMenuStyle
    {
        /// <summary>
        /// Pixel gap trimmed from each end of a segment; SectorPath converts it into an angle per
        /// radius.
        /// </summary>
        private const float Gap = 3f;
        /// <summary>
        /// Added to the inner radius so the ring of segments sits clear of the center button.
        /// </summary>
        private const float RingInset = 6f;

        public string Key => "questframework";

        /// <summary>
        /// Sector path with a hole between the inner (button) and
        /// outer (rim) radii, looking like a thin ring of sectors.
        /// </summary>
        private static void SectorPath(Cairo.Context ctx, float cx, float cy,
            float a0, float a1, float rOut, float rIn)
        {
            // Angle equals arc length over radius, keeping the gap about 3 px wide on both edges;
            // e.g. rOut 100 gives 0.03 rad and rIn 40 gives 0.075 rad.
            float outGap = Gap / rOut;
            float inGap = Gap / rIn;

            // NewPath drops any current point so the first arc does not draw a connecting line
            // from earlier drawing.
            ctx.NewPath();
            ctx.Arc(cx, cy, rOut, a0 + outGap, a1 - outGap);
            // Runs back along the inner radius in the opposite direction, so the closed path
            // outlines the ring segment with no spoke to the center.
            ctx.ArcNegative(cx, cy, rIn, a1 - inGap, a0 + inGap);
            ctx.ClosePath();
        }

        public void DrawSector(Cairo.Context ctx, float cx, float cy, float a0, float a1,
            bool hovered, bool isActive, bool disabled,
            float outerRadius, float innerRadius)
        {
            float rIn = innerRadius + RingInset;

            // Soft drop shadow under the ring
            SectorPath(ctx, cx, cy + 3f, a0, a1, outerRadius, rIn);
            ctx.SetSourceRGBA(0, 0, 0, 0.25);
            ctx.Fill();

            // Parchment body gradient (slightly brighter at top)
            SectorPath(ctx, cx, cy, a0, a1, outerRadius, rIn);
            // The gradient spans the full outer diameter vertically, so all sectors share one
            // lighter-at-top shading regardless of their angle.
            using (var body = new Cairo.LinearGradient(cx, cy - outerRadius, cx, cy + outerRadius))
            {
                if (disabled)
                {
                    body.AddColorStop(0, new Cairo.Color(0.12, 0.11, 0.10, 0.85));
                    body.AddColorStop(1, new Cairo.Color(0.07, 0.07, 0.07, 0.85));
                }
                else
                {
                    body.AddColorStop(0, new Cairo.Color(0.19, 0.16, 0.13, 0.92));
                    body.AddColorStop(1, new Cairo.Color(0.09, 0.08, 0.07, 0.92));
                }
                ctx.SetSource(body);
                // FillPreserve keeps the segment path for the glow fill and the border stroke that
                // follow.
                ctx.FillPreserve();
            }

            // Gold glow on hover / active
            bool hasGlow = (hovered || isActive) && !disabled;
            if (hasGlow)
            {
                // The glow is centered on the rim at the sector's mid-angle; its radius is ring
                // thickness plus 20 px, e.g. outerRadius 100 and rIn 46 give 74.
                float midAngle = (a0 + a1) / 2f;
                float glowX = cx + (float)System.Math.Cos(midAngle) * outerRadius;
                float glowY = cy + (float)System.Math.Sin(midAngle) * outerRadius;
                using (var glow = new Cairo.RadialGradient(glowX, glowY, 0, glowX, glowY,
                    (float)(outerRadius - rIn + 20f)))
                {
                    // Active sectors glow slightly stronger at the center (0.30) than hovered ones
                    // (0.24); both fade to 0.04 at the edge.
                    glow.AddColorStop(0, new Cairo.Color(0.95, 0.82, 0.45, isActive ? 0.30 : 0.24));
                    glow.AddColorStop(1, new Cairo.Color(0.95, 0.82, 0.45, 0.04));
                    ctx.SetSource(glow);
                    ctx.FillPreserve();
                }
            }

            // Border + outer inked accent
            if (disabled) ctx.SetSourceRGBA(0.4, 0.38, 0.35, 0.25);
            else if (hovered || isActive) ctx.SetSourceRGBA(0.95, 0.82, 0.45, 0.85);
            else ctx.SetSourceRGBA(0.78, 0.76, 0.72, 0.28);
            ctx.LineWidth = (hovered || isActive) ? 1.6 : 1.0;
            // Strokes the still-preserved segment path, so the border follows the same gaps as the
            // fill.
            ctx.Stroke();

            float outerGap = Gap / outerRadius;
            ctx.NewPath();
            ctx.Arc(cx, cy, outerRadius - 2.5f,
                a0 + outerGap * 2f, a1 - outerGap * 2f);
            ctx.SetSourceRGBA(1, 1, 1, (hovered && !disabled) ? 0.10 : 0.05);
            ctx.LineWidth = 1.0;
            ctx.Stroke();
        }

        public void DrawCenterButton(Cairo.Context ctx, float cx, float cy, float innerRadius)
        {
            ctx.NewPath();
            // Shadow disc offset 2 px down, painted before the button body.
            ctx.Arc(cx, cy + 2f, innerRadius, 0, 2 * System.Math.PI);
            ctx.SetSourceRGBA(0, 0, 0, 0.3);
            ctx.Fill();

            ctx.NewPath();
            ctx.Arc(cx, cy, innerRadius, 0, 2 * System.Math.PI);
            using (var fill = new Cairo.LinearGradient(cx, cy - innerRadius, cx, cy + innerRadius))
            {
                fill.AddColorStop(0, new Cairo.Color(0.16, 0.14, 0.11, 0.97));
                fill.AddColorStop(1, new Cairo.Color(0.07, 0.06, 0.06, 0.97));
                ctx.SetSource(fill);
                // The preserved path lets the same circle be outlined right after the gradient
                // fill.
                ctx.FillPreserve();
            }
            ctx.SetSourceRGBA(0.78, 0.76, 0.72, 0.45);
            ctx.LineWidth = 1.4;
            ctx.Stroke();

            ctx.NewPath();
            ctx.Arc(cx, cy, innerRadius - 4f, 0, 2 * System.Math.PI);
            ctx.SetSourceRGBA(0.95, 0.82, 0.45, 0.22);
            ctx.LineWidth = 1.0;
            ctx.Stroke();

            // The X reaches 26 percent of the button radius from center on each axis, e.g. 10.4 px
            // for innerRadius 40.
            float s = innerRadius * 0.26f;
            ctx.SetSourceRGBA(0.9, 0.87, 0.8, 0.85);
            ctx.LineWidth = 2.2;
            ctx.LineCap = Cairo.LineCap.Round;
            ctx.MoveTo(cx - s, cy - s);
            ctx.LineTo(cx + s, cy + s);
            ctx.MoveTo(cx + s, cy - s);
            ctx.LineTo(cx - s, cy + s);
            ctx.Stroke();
        }

        public (float r, float g, float b, float a) GetIconColor(bool disabled)
        {
            return disabled
                ? (0.45f, 0.43f, 0.40f, 0.55f)
                : (0.92f, 0.89f, 0.82f, 1.0f);
        }
    }
}
