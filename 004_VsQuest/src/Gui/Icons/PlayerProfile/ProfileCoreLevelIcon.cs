using System;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Icons.PlayerProfile
{
    /// <summary>
    /// Mana-core / level-tier glyph:
    ///   Lv1 — thin 6-point star.
    ///   Lv2 — 7-point star.
    ///   Lv3 and up — larger 8+ point star with outer rim accent dots.
    /// Size, fill and stroke weight escalate with level relative to the maximum.
    /// </summary>
    [IconKey("vsquest:profile-core-level")]
    internal sealed class ProfileCoreLevelIcon : VectorIconBase
    {
        /// <summary>
        /// Default render uses Level 1.
        /// </summary>
        public override void DrawColored(Context ctx, double cx, double cy, double sz, RGBA color)
        {
            // This uses level 1 of a maximum of 1, which is progress 1.0, so it draws the largest
            // size and alpha. A 6-point star has no rim dots.
            DrawCoreLevelIcon(ctx, cx, cy, sz, color, 1, 1);
        }

        /// <summary>
        /// Levels below 1 are raised to 1. maxLevel below level is replaced by level, so progress
        /// always falls in (0, 1].
        /// </summary>
        public static void DrawCoreLevelIcon(Context ctx, double cx, double cy, double size, RGBA color, int level, int maxLevel)
        {
            if (level < 1) level = 1;
            int safeMax = System.Math.Max(level, maxLevel);
            // safeMax is at least 1 here, so the zero branch never runs. For example, level 2 of 4
            // gives progress 0.5.
            double progress = safeMax > 0 ? level / (double)safeMax : 0;

            // One more star point per level, capped at 12.
            int points = 5 + level;
            // Points start at 6 for level 1. Level 7 and above all draw 12 points.
            if (points > 12) points = 12;

            // Inner / outer ratio scales with tier — fatter rungs = more "burst".
            double outerR = size * (0.32 + progress * 0.18);
            // For level 2 of 4: outerR = 0.41 × size, innerR = outerR × 0.475 and alpha = 0.675.
            double innerR = outerR * (0.35 + progress * 0.25);
            double strokeWidth = size * (0.04 + progress * 0.06);
            double alpha = 0.45 + progress * 0.45;

            double haloR = size * (0.45 + progress * 0.15);

            ctx.Save();
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;

            // Soft halo behind the star so the level reads even if the user
            // is glancing rather than focusing.
            ctx.SetSourceRGBA(color.R, color.G, color.B, (0.05 + progress * 0.12));
            ctx.Arc(cx, cy, haloR, 0, System.Math.PI * 2);
            ctx.Fill();

            // Star stroke (and a faint fill underneath for visibility).
            DrawStarPolygon(ctx, cx, cy, outerR, innerR, points);
            ctx.SetSourceRGBA(color.R, color.G, color.B, alpha * 0.35);
            // FillPreserve keeps the star path so the same outline can be stroked next.
            ctx.FillPreserve();
            ctx.SetSourceRGBA(color.R, color.G, color.B, alpha);
            ctx.LineWidth = strokeWidth;
            ctx.Stroke();

            // Inner sun spark.
            double coreR = size * (0.06 + progress * 0.05);
            ctx.SetSourceRGBA(color.R, color.G, color.B, alpha);
            ctx.Arc(cx, cy, coreR, 0, System.Math.PI * 2);
            ctx.Fill();

            // Outer rim accent dots from Lv3 on.
            if (level >= 3)
            {
                // Level 3 gives 4 dots. From level 7 up the count stays at 8.
                int dotCount = System.Math.Min(level + 1, 8);
                double dotR = outerR * (1.05 + progress * 0.2);
                double dotSize = size * (0.04 + progress * 0.025);
                ctx.SetSourceRGBA(color.R, color.G, color.B, alpha * 0.85);
                for (int i = 0; i < dotCount; i++)
                {
                    // The ring starts at the top and is turned by up to 30° as progress rises.
                    double angle = -System.Math.PI / 2 + i * Math.PI * 2 / dotCount
                                   + progress * System.Math.PI / 6;
                    double dx = cx + System.Math.Cos(angle) * dotR;
                    double dy = cy + System.Math.Sin(angle) * dotR;
                    ctx.Arc(dx, dy, dotSize, 0, System.Math.PI * 2);
                    ctx.Fill();
                }
            }

            ctx.Restore();
        }

        /// <summary>
        /// This builds a closed star path of 2 × points vertices without filling or stroking it.
        /// The caller paints it. Even vertices lie on outerR, starting straight up.
        /// </summary>
        private static void DrawStarPolygon(Context ctx, double cx, double cy, double outerR, double innerR, int points)
        {
            // The step is half the point spacing, so outer and inner vertices alternate.
            double angleStep = Math.PI / points;
            double startAngle = -Math.PI / 2;

            for (int i = 0; i < points * 2; i++)
            {
                double angle = startAngle + i * angleStep;
                double r = (i % 2 == 0) ? outerR : innerR;
                double x = cx + Math.Cos(angle) * r;
                double y = cy + Math.Sin(angle) * r;
                if (i == 0) ctx.MoveTo(x, y);
                else ctx.LineTo(x, y);
            }
            ctx.ClosePath();
        }
    }
}
