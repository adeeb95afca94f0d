/*
 * Paints rows of decorative glyphs along the top and bottom edges of a rectangle with Cairo,
 * chosen by a flair name, and adds a corner ornament from the shared GUI theme. DrawFlair is the
 * entry point: it normalises the name and dispatches to one of four styles, or to the ornament
 * alone. Each style takes its colour from the accent scaled by the caller's alpha. Each then runs
 * the same loop, placing glyphs every spacing units and keeping one spacing clear at each end, and
 * finishes with a dimmer 14-unit ornament.
 */
using System;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Theme;
using Cairo;

namespace zenvonix.Modules.WelcomeHud
{
    /// <summary>
    /// Draws flair decorations around the welcome banner. Each flair is a
    /// distinct procedural style — no image assets needed. Unknown flair names
    /// fall back to <see cref="ArcanumGuiTheme.DrawCornerOrnament"/>.
    /// </summary>
    public static class WelcomeHudFlairRenderer
    {
        public static void DrawFlair(Context ctx, string flair, double x, double y, double w, double h, RGBA accent, double alpha)
        {
            // Zero or negative alpha draws nothing, and a null name is treated as the default.
            if (alpha <= 0) return;
            // Lower-casing makes names case-insensitive, so "Runes" and "RUNES" both select the
            // runes style.
            switch ((flair ?? "default").ToLowerInvariant())
            {
                case "runes":   DrawRunes(ctx, x, y, w, h, accent, alpha); break;
                case "bone":    DrawBone(ctx, x, y, w, h, accent, alpha); break;
                case "scroll":  DrawScroll(ctx, x, y, w, h, accent, alpha); break;
                case "sun":     DrawSun(ctx, x, y, w, h, accent, alpha); break;
                // Unknown names get a larger 18-unit ornament at 0.7 of alpha instead of glyphs.
                default:        ArcanumGuiTheme.DrawCornerOrnament(ctx, x, y, w, h, 18, accent.WithAlpha(0.7 * alpha)); break;
            }
        }

        // ── Runes: small ◆ glyphs evenly spaced along the top and bottom edges
        //    plus a brighter corner ornament. Evokes a wax-sealed Arcanum letter.
        private static void DrawRunes(Context ctx, double x, double y, double w, double h, RGBA accent, double alpha)
        {
            double glyphSize = 3.0;
            double spacing = 28;
            RGBA runeColor = accent.WithAlpha(0.6 * alpha);
            ctx.SetSourceRGBA(runeColor.R, runeColor.G, runeColor.B, runeColor.A);

            // Worked example: with x = 0, w = 100 and spacing 28, glyphs land at 28 and 56; 84 is
            // left out because it is not below 72. A width of 56 or less places no glyphs at all.
            for (double gx = x + spacing; gx < x + w - spacing; gx += spacing)
            {
                DrawDiamond(ctx, gx, y + 4, glyphSize);
                DrawDiamond(ctx, gx, y + h - 4, glyphSize);
            }

            ArcanumGuiTheme.DrawCornerOrnament(ctx, x, y, w, h, 14, accent.WithAlpha(0.5 * alpha));
        }

        // ── Bone: a cross glyph evoking a crossed-bone sigil.
        private static void DrawBone(Context ctx, double x, double y, double w, double h, RGBA accent, double alpha)
        {
            double glyphSize = 3.5;
            double spacing = 32;
            RGBA color = accent.WithAlpha(0.55 * alpha);
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            // Line width and cap style are left set on the context after this method returns.
            ctx.LineWidth = 1.5;
            ctx.LineCap = LineCap.Round;

            for (double gx = x + spacing; gx < x + w - spacing; gx += spacing)
            {
                DrawCross(ctx, gx, y + 4, glyphSize);
                DrawCross(ctx, gx, y + h - 4, glyphSize);
            }

            ArcanumGuiTheme.DrawCornerOrnament(ctx, x, y, w, h, 14, accent.WithAlpha(0.5 * alpha));
        }

        // ── Scroll: small horizontal bars (parchment seal glyphs) along top/bottom.
        private static void DrawScroll(Context ctx, double x, double y, double w, double h, RGBA accent, double alpha)
        {
            double spacing = 30;
            double barW = 6;
            double barH = 2;
            RGBA color = accent.WithAlpha(0.55 * alpha);
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);

            for (double gx = x + spacing; gx < x + w - spacing; gx += spacing)
            {
                // Each bar is centred on gx. The top bar spans y+3 to y+5 and the bottom bar spans
                // y+h-5 to y+h-3, so both sit the same distance from their edges.
                ctx.Rectangle(gx - barW / 2, y + 3, barW, barH);
                ctx.Fill();
                ctx.Rectangle(gx - barW / 2, y + h - 5, barW, barH);
                ctx.Fill();
            }

            ArcanumGuiTheme.DrawCornerOrnament(ctx, x, y, w, h, 14, accent.WithAlpha(0.5 * alpha));
        }

        // ── Sun: tiny sun glyphs (circle + 8 rays) at the top and bottom edges.
        private static void DrawSun(Context ctx, double x, double y, double w, double h, RGBA accent, double alpha)
        {
            double spacing = 32;
            double discR = 3.0;
            double rayInner = 4.5;
            double rayOuter = 7.0;

            RGBA color = accent.WithAlpha(0.6 * alpha);
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineWidth = 1.2;
            ctx.LineCap = LineCap.Round;

            for (double gx = x + spacing; gx < x + w - spacing; gx += spacing)
            {
                // Glyph centres sit 5 units inside the edges, so the 7-unit rays reach 2 units
                // past each edge.
                DrawSunGlyph(ctx, gx, y + 5, discR, rayInner, rayOuter);
                DrawSunGlyph(ctx, gx, y + h - 5, discR, rayInner, rayOuter);
            }

            ArcanumGuiTheme.DrawCornerOrnament(ctx, x, y, w, h, 14, accent.WithAlpha(0.5 * alpha));
        }

        private static void DrawSunGlyph(Context ctx, double cx, double cy, double discR, double rayInner, double rayOuter)
        {
            // The disc is filled before the rays are drawn, and each ray is stroked on its own, so
            // the fill never joins the ray paths.
            ctx.Arc(cx, cy, discR, 0, Math.PI * 2);
            ctx.Fill();
            for (int i = 0; i < 8; i++)
            {
                // Eight rays at 45-degree steps, each running from rayInner to rayOuter; with the
                // sun style's values this leaves a 1.5-unit gap between disc and rays.
                double angle = i * (Math.PI / 4);
                ctx.MoveTo(cx + Math.Cos(angle) * rayInner, cy + Math.Sin(angle) * rayInner);
                ctx.LineTo(cx + Math.Cos(angle) * rayOuter, cy + Math.Sin(angle) * rayOuter);
                ctx.Stroke();
            }
        }

        private static void DrawDiamond(Context ctx, double cx, double cy, double s)
        {
            // NewSubPath keeps the diamond from joining any earlier current point; the four
            // vertices are the top, right, bottom and left tips, each s from the centre.
            ctx.NewSubPath();
            ctx.MoveTo(cx, cy - s);
            ctx.LineTo(cx + s, cy);
            ctx.LineTo(cx, cy + s);
            ctx.LineTo(cx - s, cy);
            ctx.ClosePath();
            ctx.Fill();
        }

        private static void DrawCross(Context ctx, double cx, double cy, double s)
        {
            // Both bars of the cross share one path and are stroked together.
            ctx.NewSubPath();
            ctx.MoveTo(cx - s, cy);
            ctx.LineTo(cx + s, cy);
            ctx.MoveTo(cx, cy - s);
            ctx.LineTo(cx, cy + s);
            ctx.Stroke();
        }
    }
}
