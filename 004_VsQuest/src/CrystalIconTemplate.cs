/*
 * Registers a "crystal" icon template whose factory turns a loose argument dictionary into a
 * configuration and a renderer that draws from it. CrystalConfig starts from built-in defaults and
 * overrides them from the keys it recognises, falling back when a value is missing, null or
 * malformed. CrystalRenderer then paints four filled layers in a fixed order onto a Cairo context,
 * with every size given as a multiple of the radius passed to Draw. DrawShape only builds a closed
 * path, so each caller fills it right after.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Icons;
using Cairo;

namespace VsQuest
{
    // Configurable crystal icon: glow halo + stacked crystal shapes + glossy highlight + bright core.
    // Colors use #RRGGBB hex format.
    public static class CrystalIconTemplate
    {
        public static void Register()
        {
            // Build is passed as the factory, and each call yields a renderer with its own parsed
            // config.
            CustomIconTemplateRegistry.Register("crystal", Build);
        }

        private static ICustomIconRenderer Build(Dictionary<string, object> args)
        {
            var config = new CrystalConfig(args);
            return new CrystalRenderer(config);
        }

        private class CrystalConfig
        {
            public int Facets = 4;
            public (double R, double G, double B, double A) Glow = ParseHex("#C4B5FD", 0.25);
            public (double R, double G, double B, double A) Body = ParseHex("#A78BFA", 1.0);
            public (double R, double G, double B, double A) Highlight = ParseHex("#E9D5FF", 0.55);
            public (double R, double G, double B, double A) Core = ParseHex("#DDD6FE", 0.4);
            public double CoreRadius = 0.22;
            public double BodyScale = 0.85;
            public double HighlightScale = 0.38;
            public double GlowScale = 1.15;

            public CrystalConfig(Dictionary<string, object> args)
            {
                // A null dictionary keeps every default.
                if (args == null) return;

                if (args.TryGetValue("facets", out var f))
                {
                    // "jagged" is stored as -1, a sentinel that DrawShape checks before its facet
                    // switch; any other text that parses as an integer is kept, even a value the
                    // switch does not draw.
                    if (string.Equals(f?.ToString(), "jagged", StringComparison.OrdinalIgnoreCase))
                        Facets = -1;
                    else if (int.TryParse(f?.ToString(), out var fv))
                        Facets = fv;
                }

                if (TryGet(args, "glowColor", out var glowHex))
                    Glow = ParseHex(glowHex, GetFloat(args, "glowAlpha", 0.25f));
                if (TryGet(args, "bodyColor", out var bodyHex))
                    Body = ParseHex(bodyHex, 1.0);
                if (TryGet(args, "highlightColor", out var hiHex))
                    Highlight = ParseHex(hiHex, GetFloat(args, "highlightAlpha", 0.55f));
                if (TryGet(args, "coreColor", out var coreHex))
                    Core = ParseHex(coreHex, GetFloat(args, "coreAlpha", 0.4f));

                // Unlike the colors, these four are always reassigned, and GetFloat returns the
                // same default when the key is absent.
                CoreRadius = GetFloat(args, "coreRadius", 0.22f);
                BodyScale = GetFloat(args, "bodyScale", 0.85f);
                HighlightScale = GetFloat(args, "highlightScale", 0.38f);
                GlowScale = GetFloat(args, "glowScale", 1.15f);
            }

            private static bool TryGet(Dictionary<string, object> d, string key, out string value)
            {
                // Null values and blank strings count as absent.
                if (d.TryGetValue(key, out var o) && o != null)
                {
                    value = o.ToString();
                    return !string.IsNullOrWhiteSpace(value);
                }
                value = null;
                return false;
            }

            private static float GetFloat(Dictionary<string, object> d, string key, float fallback)
            {
                if (d.TryGetValue(key, out var o))
                {
                    if (o is float f) return f;
                    if (o is double db) return (float)db;
                    // Boxed floats and doubles are taken directly; any other type, such as an int,
                    // goes through ToString and parsing, and anything that fails to parse falls
                    // back.
                    if (float.TryParse(o?.ToString(), out var pv)) return pv;
                }
                return fallback;
            }

            // Accepts "#RRGGBB" (# optional). Returns (0..1 RGB, alpha); anything else yields white.
            private static (double R, double G, double B, double A) ParseHex(string hex, double alpha)
            {
                if (string.IsNullOrWhiteSpace(hex)) return (1.0, 1.0, 1.0, alpha);
                // Only leading '#' characters are removed, so "#FF8000" and "FF8000" parse alike.
                hex = hex.TrimStart('#');
                if (hex.Length == 6)
                {
                    try
                    {
                        int rv = Convert.ToInt32(hex.Substring(0, 2), 16);
                        int gv = Convert.ToInt32(hex.Substring(2, 2), 16);
                        int bv = Convert.ToInt32(hex.Substring(4, 2), 16);
                        // Example: "FF8000" gives (1.0, about 0.502, 0.0, alpha).
                        return (rv / 255.0, gv / 255.0, bv / 255.0, alpha);
                    }
                    catch (Exception ex) { QuestLog.Swallow(ex, "quests/quest-events", "[CrystalConfig]"); }
                }
                return (1.0, 1.0, 1.0, alpha);
            }
        }

        private class CrystalRenderer : ICustomIconRenderer
        {
            private readonly CrystalConfig c;
            public CrystalRenderer(CrystalConfig c) { this.c = c; }

            public void Draw(Context ctx, double cx, double cy, double r)
            {
                // Glow halo
                ctx.SetSourceRGBA(c.Glow.R, c.Glow.G, c.Glow.B, c.Glow.A);
                // The halo is drawn first, and at the default scale of 1.15 it extends past r, so
                // it shows around the body.
                ctx.Arc(cx, cy, r * c.GlowScale, 0, Math.PI * 2);
                ctx.Fill();

                // Main body
                ctx.SetSourceRGB(c.Body.R, c.Body.G, c.Body.B);
                DrawShape(ctx, cx, cy, r * c.BodyScale);
                ctx.Fill();

                // Upper highlight
                ctx.SetSourceRGBA(c.Highlight.R, c.Highlight.G, c.Highlight.B, c.Highlight.A);
                // The highlight uses the same shape, smaller and raised by 6% of r, so it sits on
                // the upper part of the body.
                DrawShape(ctx, cx, cy - r * 0.06, r * c.HighlightScale);
                ctx.Fill();

                // Bright core
                ctx.SetSourceRGBA(c.Core.R, c.Core.G, c.Core.B, c.Core.A);
                // The core is painted last, so its translucent disc lies over both the body and
                // the highlight.
                ctx.Arc(cx, cy, r * c.CoreRadius, 0, Math.PI * 2);
                ctx.Fill();
            }

            private void DrawShape(Context ctx, double cx, double cy, double rad)
            {
                if (c.Facets == -1)
                {
                    DrawJagged(ctx, cx, cy, rad);
                    return;
                }

                switch (c.Facets)
                {
                    case 4: DrawCrystal4(ctx, cx, cy, rad); break;
                    case 6: DrawCrystal6(ctx, cx, cy, rad); break;
                    case 8: DrawCrystal8(ctx, cx, cy, rad); break;
                    // Facet counts other than 4, 6 and 8 fall back to the diamond.
                    default: DrawCrystal4(ctx, cx, cy, rad); break;
                }
            }

            private static void DrawCrystal4(Context ctx, double cx, double cy, double rad)
            {
                ctx.MoveTo(cx, cy - rad);
                // The side points sit at 0.75 of rad, so the diamond is taller than it is wide.
                ctx.LineTo(cx + rad * 0.75, cy);
                ctx.LineTo(cx, cy + rad);
                ctx.LineTo(cx - rad * 0.75, cy);
                ctx.ClosePath();
            }

            private static void DrawCrystal6(Context ctx, double cx, double cy, double rad)
            {
                for (int i = 0; i < 6; i++)
                {
                    // Starting at -π/2 puts the first vertex straight above the center, and steps
                    // of π/3 give six vertices.
                    double a = i * Math.PI / 3.0 - Math.PI / 2.0;
                    double px = cx + Math.Cos(a) * rad;
                    // The vertical stretch of 1.15 puts the top vertex at cy - 1.15·rad, while the
                    // widest vertices stay at ±rad·cos(30°), about ±0.866·rad.
                    double py = cy + Math.Sin(a) * rad * 1.15;
                    if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
                }
                ctx.ClosePath();
            }

            private static void DrawCrystal8(Context ctx, double cx, double cy, double rad)
            {
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4.0 - Math.PI / 2.0;
                    // Even vertices use the full radius and odd ones 0.72 of it, which gives a
                    // star with four long and four short points.
                    double rr = (i % 2 == 0) ? rad : rad * 0.72;
                    double px = cx + Math.Cos(a) * rr;
                    // The vertical stretch here is only 1.05, against 1.15 for the hexagon.
                    double py = cy + Math.Sin(a) * rr * 1.05;
                    if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
                }
                ctx.ClosePath();
            }

            private static void DrawJagged(Context ctx, double cx, double cy, double rad)
            {
                // This is a fixed outline in unit coordinates with y pointing down; its ragged
                // look comes from uneven spacing, and it is not mirror-symmetric.
                var pts = new[]
                {
                    ( 0.00, -1.00), ( 0.55, -0.55), ( 0.85,  0.15),
                    ( 0.45,  0.65), ( 0.00,  0.90), (-0.50,  0.60),
                    (-0.80,  0.05), (-0.40, -0.50)
                };
                for (int i = 0; i < pts.Length; i++)
                {
                    // Each point is scaled by rad with no vertical stretch, so (0, -1) maps to the
                    // top at cy - rad.
                    double px = cx + pts[i].Item1 * rad;
                    double py = cy + pts[i].Item2 * rad;
                    if (i == 0) ctx.MoveTo(px, py); else ctx.LineTo(px, py);
                }
                ctx.ClosePath();
            }
        }
    }
}
