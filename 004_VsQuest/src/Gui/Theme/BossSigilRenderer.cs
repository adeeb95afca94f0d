/*
 * Draws a small procedural emblem for a boss inside a circle, with every varying feature taken
 * from bit fields of one integer hash of the boss key. The same key always gives the same hash and
 * so the same sigil. DrawSigil draws in a fixed order: two rings, a filled and outlined polygon,
 * optional centre-to-vertex lines, a centre dot, and an optional rotated inner square. Later
 * shapes paint over earlier ones. The active flag changes only colours, alphas and line widths,
 * never the shape.
 */
using ArcanumLib.Gui.Theme;
using Cairo;

namespace VsQuest.Gui.Theme
{
    /// <summary>
    /// Procedural per-boss sigil renderer. Produces a small emblem (concentric rings
    /// with glyph marks) derived from a hash of the boss key and tinted with
    /// <see cref="ArcanumGuiTheme"/> colours.
    /// </summary>
    public static class BossSigilRenderer
    {
        /// <summary>
        /// Draws the sigil for a boss into a (cx,cy) circle of radius r using the
        /// supplied Cairo context. <paramref name="active"/> brightens.
        /// </summary>
        public static void DrawSigil(Context ctx, double cx, double cy, double r, string bossKey, bool active)
        {
            // A null context or a blank key draws nothing at all, not even the rings.
            if (ctx == null || string.IsNullOrWhiteSpace(bossKey)) return;

            // The fields below read separate bit ranges of the hash. For the key "ab": h =
            // 17*31+97 = 624, then 624*31+98 = 19442. That gives hash & 3 = 2, so 5 spokes, and
            // phase = 126/255 * PI.
            int hash = StableHash(bossKey);
            int spokes = 3 + (hash & 3);                            // 3..6 spokes
            // Bits 3..10 scaled into 0..PI radians; this rotates the polygon and the inner square.
            double phase = ((hash >> 3) & 255) / 255.0 * System.Math.PI;
            int varianceLevel = (hash >> 11) & 7;                   // 0..7 extra spoke lines
            // Bits 14..19 map 0..63 onto 0.30..0.70, which sets the inner square's radius to
            // 0.15r..0.35r.
            double innerRatio = 0.30 + ((hash >> 14) & 63) / 63.0 * 0.40;

            var ring = active ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.BorderSilver;
            var accent = active ? ArcanumGuiTheme.Accent : ArcanumGuiTheme.Highlight;
            var fillTint = active ? ArcanumGuiTheme.AccentDim : new RGBA(0.30, 0.25, 0.18, 0.15);

            // Outer ring at full radius and a fainter ring at 0.75r; both are drawn first, so the
            // polygon sits on top of them.
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, r, ring, active ? 2.0 : 1.5);
            ArcanumGuiTheme.StrokeCircle(ctx, cx, cy, r * 0.75, ring.WithAlpha(active ? 0.5 : 0.25), 1.0);

            ctx.SetSourceRGBA(fillTint.R, fillTint.G, fillTint.B, fillTint.A);
            ctx.NewSubPath();
            // The loop runs spokes+1 times, so the last point lands back on the first vertex
            // (angle + 2*PI) before ClosePath; the vertices sit on a circle of 0.55r.
            for (int i = 0; i <= spokes; i++)
            {
                double a = phase + i * 2 * System.Math.PI / spokes;
                double x = cx + System.Math.Cos(a) * r * 0.55;
                double y = cy + System.Math.Sin(a) * r * 0.55;
                if (i == 0) ctx.MoveTo(x, y); else ctx.LineTo(x, y);
            }
            ctx.ClosePath();
            ctx.Fill();

            // The same polygon path is built a second time because Fill consumed the first one;
            // this pass only outlines it in the accent colour.
            accent.Apply(ctx);
            ctx.LineWidth = active ? 1.5 : 1.0;
            ctx.NewSubPath();
            for (int i = 0; i <= spokes; i++)
            {
                double a = phase + i * 2 * System.Math.PI / spokes;
                double x = cx + System.Math.Cos(a) * r * 0.55;
                double y = cy + System.Math.Sin(a) * r * 0.55;
                if (i == 0) ctx.MoveTo(x, y); else ctx.LineTo(x, y);
            }
            ctx.ClosePath();
            ctx.Stroke();

            // Variance: lines from the centre out to the first spoke points.
            if (varianceLevel > 0)
            {
                ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A * 0.6);
                ctx.LineWidth = 0.8;
                // Draws min(spokes, varianceLevel) lines, each stroked on its own, from the centre
                // to the first polygon vertices in angle order.
                for (int i = 0; i < spokes && i < varianceLevel; i++)
                {
                    double a = phase + i * 2 * System.Math.PI / spokes;
                    ctx.MoveTo(cx, cy);
                    ctx.LineTo(cx + System.Math.Cos(a) * r * 0.55, cy + System.Math.Sin(a) * r * 0.55);
                    ctx.Stroke();
                }
            }

            // The dot radius is a fixed 2.5 units and does not scale with r.
            ArcanumGuiTheme.FillCircle(ctx, cx, cy, 2.5, active ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.Highlight);

            // Inner glyph: a small square outline rotated by the hash phase.
            if ((hash & 1) == 1)
            {
                // Bit 0 also feeds the spoke count, so this square only appears on sigils with 4
                // or 6 spokes.
                double innerR = r * innerRatio * 0.5;
                double innerPhase = phase + System.Math.PI / 4;
                ctx.SetSourceRGBA(accent.R, accent.G, accent.B, accent.A * 0.4);
                ctx.LineWidth = 0.8;
                ctx.NewSubPath();
                for (int i = 0; i <= 4; i++)
                {
                    double a = innerPhase + i * System.Math.PI / 2.0;
                    double x = cx + System.Math.Cos(a) * innerR;
                    double y = cy + System.Math.Sin(a) * innerR;
                    if (i == 0) ctx.MoveTo(x, y); else ctx.LineTo(x, y);
                }
                ctx.ClosePath();
                ctx.Stroke();
            }
        }

        private static int StableHash(string s)
        {
            int h = 17;
            // Uses wrapping int arithmetic over the UTF-16 chars, so the result depends only on
            // the string and not on the runtime's string hashing.
            foreach (var c in s) h = (h * 31) + c;
            return System.Math.Abs(h);
        }
    }
}
