/*
 * Static Cairo helpers for the player profile screens, plus small text formatting and colour
 * lookups. Icon helpers turn a numeric index or emblem name into an icon id and pass the drawing
 * to CustomIconRegistry.TryDraw. Shape helpers fill and stroke rounded rectangles through
 * ArcanumGuiTheme, and most offset the outline by half a unit and shrink it by one so it sits
 * inside the filled area. Helpers that change the transform or clip wrap their work in
 * Save/Restore, but several leave their source colour, font and line width set on the context.
 * WrapText measures with whatever font the context currently holds, so callers set the font first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;

namespace VsQuest.Gui.PlayerProfile
{
    public static class PlayerProfileDrawing
    {
        /// <summary>
        /// Indices 0 to 4 each select a sidebar icon, and any other index draws nothing. The size s
        /// is passed straight to the registry.
        /// </summary>
        public static void DrawSidebarIcon(Context ctx, int index, double cx, double cy, double s, RGBA color)
        {
            string? iconId = index switch
            {
                0 => "vsquest:profile-eye",
                1 => "vsquest:profile-sword",
                2 => "vsquest:profile-scroll",
                3 => "vsquest:profile-seal-medal",
                4 => "vsquest:profile-trophy",
                _ => null
            };
            if (iconId != null)
                ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw(iconId, ctx, cx, cy, s, color);
        }

        /// <summary>
        /// Indices 0 to 5 each select an overview icon, and any other index draws nothing.
        /// </summary>
        public static void DrawOverviewIcon(Context ctx, int index, double cx, double cy, double size, RGBA color)
        {
            string? iconId = index switch
            {
                0 => "vsquest:profile-skull",
                1 => "vsquest:profile-book",
                2 => "vsquest:profile-trophy",
                3 => "vsquest:profile-hourglass",
                4 => "vsquest:profile-tombstone",
                5 => "vsquest:profile-banner",
                _ => null
            };
            if (iconId != null)
                ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw(iconId, ctx, cx, cy, size, color);
        }

        /// <summary>
        /// Builds a seal as concentric diamonds, each with vertices at a set distance from the
        /// centre: a silver gradient outer diamond and its stroke, then a dark inner diamond and
        /// its stroke, then an emblem clipped to the inner diamond. Example: s = 20 puts the outer
        /// vertices 17 units from the centre and the inner ones 12.4. Only the alpha of color is
        /// used.
        /// </summary>
        public static void DrawSealIcon(Context ctx, string sealId, string sealIcon, double cx, double cy, double s, RGBA color)
        {
            string sid = sealId?.ToLowerInvariant() ?? "";
            // This outer Save pairs with the last Restore. The second Save, taken before the clip,
            // pairs with the first Restore, so both the clip and the source are undone on exit.
            ctx.Save();
            double diamondSize = s * 0.85;
            double innerSize = s * 0.62;
            // silver ring
            ctx.MoveTo(cx, cy - diamondSize);
            ctx.LineTo(cx + diamondSize, cy);
            ctx.LineTo(cx, cy + diamondSize);
            ctx.LineTo(cx - diamondSize, cy);
            ctx.ClosePath();
            // The gradient runs diagonally from top-left to bottom-right, going light, then
            // darker, then light again for a metallic look. The using block disposes it once the
            // fill is done.
            using (var grad = new LinearGradient(cx - diamondSize, cy - diamondSize, cx + diamondSize, cy + diamondSize))
            {
                grad.AddColorStop(0, new Cairo.Color(0.92, 0.94, 0.96, 1.0));
                grad.AddColorStop(0.35, new Cairo.Color(0.72, 0.75, 0.8, 1.0));
                grad.AddColorStop(0.65, new Cairo.Color(0.55, 0.58, 0.65, 1.0));
                grad.AddColorStop(1, new Cairo.Color(0.88, 0.9, 0.93, 1.0));
                ctx.SetSource(grad);
                ctx.Fill();
            }

            // ring stroke
            ctx.MoveTo(cx, cy - diamondSize);
            ctx.LineTo(cx + diamondSize, cy);
            ctx.LineTo(cx, cy + diamondSize);
            ctx.LineTo(cx - diamondSize, cy);
            ctx.ClosePath();
            ctx.SetSourceRGBA(0.95, 0.96, 0.98, 0.9);
            ctx.LineWidth = GuiElement.scaled(2.5);
            ctx.Stroke();

            // inner face
            ctx.MoveTo(cx, cy - innerSize);
            ctx.LineTo(cx + innerSize, cy);
            ctx.LineTo(cx, cy + innerSize);
            ctx.LineTo(cx - innerSize, cy);
            ctx.ClosePath();
            ctx.SetSourceRGBA(0.06, 0.07, 0.08, 0.88);
            ctx.Fill();

            ctx.MoveTo(cx, cy - innerSize);
            ctx.LineTo(cx + innerSize, cy);
            ctx.LineTo(cx, cy + innerSize);
            ctx.LineTo(cx - innerSize, cy);
            ctx.ClosePath();
            ctx.SetSourceRGBA(0.75, 0.78, 0.85, 0.6);
            ctx.LineWidth = GuiElement.scaled(1.0);
            ctx.Stroke();

            // emblem
            ctx.Save();
            ctx.MoveTo(cx, cy - innerSize);
            ctx.LineTo(cx + innerSize, cy);
            ctx.LineTo(cx, cy + innerSize);
            ctx.LineTo(cx - innerSize, cy);
            ctx.ClosePath();
            // The clip keeps a large emblem icon from spilling outside the inner face.
            ctx.Clip();
            // The emblem name is trimmed and lowercased, so " Crown " matches "crown". A null name
            // becomes empty and falls to the default case.
            var emblemIcon = sealIcon?.Trim().ToLowerInvariant() ?? "";
            var silverColor = new RGBA(0.95, 0.96, 0.98, color.A);
            ctx.SetSourceRGBA(silverColor.R, silverColor.G, silverColor.B, silverColor.A);
            // Sword and crown are drawn at 0.7 s and scroll at 0.45 s; the rest use 0.55 s. Shield
            // and oath share one icon, and any unrecognised name draws the diamond.
            switch (emblemIcon)
            {
                case "sword":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-sword-down", ctx, cx, cy, s * 0.7, silverColor);
                    break;
                case "crown":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-crown", ctx, cx, cy, s * 0.7, silverColor);
                    break;
                case "flame":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-flame", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                case "shield":
                case "oath":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-oath-seal", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                case "scroll":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-scroll", ctx, cx, cy, s * 0.45, silverColor);
                    break;
                case "skull":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-skull", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                case "fireskull":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-fire-skull", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                case "sun":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-sun", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                case "diamond":
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-diamond", ctx, cx, cy, s * 0.55, silverColor);
                    break;
                default:
                    ArcanumLib.Gui.Icons.CustomIconRegistry.TryDraw("vsquest:profile-diamond", ctx, cx, cy, s * 0.55, silverColor);
                    break;
            }

            ctx.Restore();
            ctx.Restore();
        }

        /// <summary>
        /// Hover lifts each channel by 0.04, capped at 1, and pressed then scales each channel to
        /// 85%; when both are set, hover applies first. Example: R 0.5 becomes 0.54, then 0.459.
        /// The fill is followed by a 1-unit border and a faint inner highlight.
        /// </summary>
        public static void DrawCardBackground(Context ctx, double x, double y, double w, double h, double r,
                                               RGBA fill, RGBA border, bool hover = false, bool pressed = false, bool borderAccent = false, bool altStyle = false)
        {
            if (hover) fill = new RGBA(Math.Min(1, fill.R + 0.04), Math.Min(1, fill.G + 0.04), Math.Min(1, fill.B + 0.04), fill.A);
            if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, fill);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r, border, GuiElement.scaled(1.0));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r, 0.06);
        }

        /// <summary>
        /// The bar width is w*min(1, pct). It is skipped when pct is 0.001 or less, so zero or
        /// negative progress shows no sliver. Example: w = 100 and pct = 0.45 give a 45-unit bar.
        /// The label is right-aligned 4 units inside the right edge.
        /// </summary>
        public static void DrawProgressBar(Context ctx, double x, double y, double w, double h, double r,
                                            double pct, RGBA fill, RGBA bg, string? label)
        {
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, bg);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r, new RGBA(0.55, 0.52, 0.48, 0.25), GuiElement.scaled(1.0));
            if (pct > 0.001)
                ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w * Math.Min(1, pct), h, r, fill);
            if (!string.IsNullOrWhiteSpace(label))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(9));
                ctx.SetSourceRGBA(0.95, 0.92, 0.88, 0.95);
                var ext = ctx.TextExtents(label);
                // The label is measured after the font is set so the width matches the drawn text.
                // A label that does not fit within w-4 is left out rather than clipped.
                if (ext.Width < w - GuiElement.scaled(4))
                {
                    ctx.MoveTo(x + w - ext.Width - GuiElement.scaled(4), y + h / 2 + GuiElement.scaled(3));
                    ctx.ShowText(label);
                }
            }
        }

        /// <summary>
        /// Draws an L-shaped bracket with arms 0.35 size long in the top-left corner of a
        /// size-by-size box, plus a fainter bracket inset by 0.12 size. Translating to the box
        /// centre before scaling by -1 mirrors it in place. Example: flipX alone moves it to the
        /// top-right, and both flips move it to the bottom-right.
        /// </summary>
        public static void DrawCornerOrnament(Context ctx, double x, double y, double size, bool flipX, bool flipY)
        {
            ctx.Save();
            double cx = x + size / 2, cy = y + size / 2;
            ctx.Translate(cx, cy);
            if (flipX) ctx.Scale(-1, 1);
            if (flipY) ctx.Scale(1, -1);
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.25);
            ctx.LineWidth = GuiElement.scaled(1.5);
            ctx.MoveTo(-size / 2, -size / 2 + size * 0.35);
            ctx.LineTo(-size / 2, -size / 2);
            ctx.LineTo(-size / 2 + size * 0.35, -size / 2);
            ctx.Stroke();
            ctx.SetSourceRGBA(0.45, 0.42, 0.38, 0.15);
            ctx.MoveTo(-size / 2 + size * 0.12, -size / 2 + size * 0.47);
            ctx.LineTo(-size / 2 + size * 0.12, -size / 2 + size * 0.12);
            ctx.LineTo(-size / 2 + size * 0.47, -size / 2 + size * 0.12);
            ctx.Stroke();
            ctx.Restore();
        }

        /// <summary>
        /// A radius of half the shorter side gives fully rounded ends. Hover switches the thumb to
        /// a lighter, more opaque colour.
        /// </summary>
        public static void DrawScrollbarVisual(Context ctx, double trackX, double trackY, double trackW, double trackH,
                                                double thumbX, double thumbY, double thumbW, double thumbH, bool hover)
        {
            double trackR = Math.Min(trackW, trackH) / 2;
            ArcanumGuiTheme.FillRoundedRect(ctx, trackX, trackY, trackW, trackH, trackR, new RGBA(0.08, 0.08, 0.09, 0.45));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, trackX + 0.5, trackY + 0.5, trackW - 1, trackH - 1, trackR, new RGBA(0.45, 0.42, 0.38, 0.18), GuiElement.scaled(1.0));
            RGBA thumbColor = hover ? new RGBA(0.75, 0.72, 0.68, 0.75) : new RGBA(0.55, 0.52, 0.48, 0.6);
            double thumbR = Math.Min(thumbW, thumbH) / 2;
            ArcanumGuiTheme.FillRoundedRect(ctx, thumbX, thumbY, thumbW, thumbH, thumbR, thumbColor);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, thumbX + 0.5, thumbY + 0.5, thumbW - 1, thumbH - 1, thumbR, new RGBA(0.95, 0.92, 0.88, 0.25), GuiElement.scaled(1.0));
        }

        /// <summary>
        /// Draws nothing when the content fits or the track has no height. The thumb height is the
        /// visible fraction of the track, but never below 20 scaled units. Its position comes from
        /// scrollPx/maxScroll clamped to 0..1. Example: h = 200, visibleH = 200, contentH = 800
        /// give a thumb 50 tall; scrollPx = 300 of 600 gives a ratio of 0.5, so thumbY = y+75.
        /// </summary>
        public static void DrawVerticalScrollbar(Context ctx, double x, double y, double w, double h,
                                                  double scrollPx, double contentH, double visibleH, bool hover = false, bool altStyle = false)
        {
            if (contentH <= visibleH || h <= 0) return;
            double thumbH = Math.Max(GuiElement.scaled(20), h * visibleH / contentH);
            double maxScroll = contentH - visibleH;
            double thumbRatio = maxScroll > 0 ? Math.Clamp(scrollPx / maxScroll, 0, 1) : 0;
            double thumbY = y + (h - thumbH) * thumbRatio;
            DrawScrollbarVisual(ctx, x, y, w, h, x, thumbY, w, thumbH, hover);
        }

        /// <summary>
        /// A zero or negative fontSize falls back to 10 scaled, and a zero or negative chipHeight
        /// falls back to 18. The width is the text width plus 12, and the radius is half the
        /// height, which makes a pill. Example: 40-unit text gives a 52-unit chip. The border uses
        /// the text colour at 0.25 alpha.
        /// </summary>
        public static void DrawChip(Context ctx, double x, double y, RGBA bg, string text,
                                     RGBA textColor, double fontSize = 0, double chipHeight = 0)
        {
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(fontSize > 0 ? fontSize : GuiElement.scaled(10));
            var ext = ctx.TextExtents(text);
            double chipH = chipHeight > 0 ? chipHeight : GuiElement.scaled(18);
            double chipW = ext.Width + GuiElement.scaled(12);
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, chipW, chipH, chipH / 2, bg);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, chipW - 1, chipH - 1, chipH / 2,
                                               new RGBA(textColor.R, textColor.G, textColor.B, 0.25), GuiElement.scaled(1.0));
            ctx.SetSourceRGBA(textColor.R, textColor.G, textColor.B, textColor.A);
            ctx.MoveTo(x + (chipW - ext.Width) / 2, y + chipH / 2 + GuiElement.scaled(3));
            ctx.ShowText(text);
        }

        public static void DrawPillButton(Context ctx, double x, double y, double w, double h,
                                           string text, bool hover, bool pressed, RGBA baseColor)
        {
            double r = h / 2;
            // Pressed takes precedence over hover: it scales RGB to 75% and multiplies alpha by
            // 1.05. Hover adds 0.14 to RGB and 0.15 to alpha, each capped at 1. Example: (0.4,
            // 0.3, 0.2, 0.6) hovered becomes (0.54, 0.44, 0.34, 0.75).
            RGBA fill = pressed ? new RGBA(baseColor.R * 0.75, baseColor.G * 0.75, baseColor.B * 0.75, baseColor.A * 1.05)
                : hover ? new RGBA(Math.Min(1, baseColor.R + 0.14), Math.Min(1, baseColor.G + 0.14), Math.Min(1, baseColor.B + 0.14), Math.Min(1, baseColor.A + 0.15))
                : baseColor;
            // Only hover adds the outer glow and raises the border alpha from 0.20 to 0.55.
            if (hover) ArcanumGuiTheme.DrawGlow(ctx, x, y, w, h, r, GuiElement.scaled(4), new RGBA(1, 1, 1, 0.10));
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, fill);
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r,
                                              new RGBA(1, 1, 1, hover ? 0.55 : 0.20), GuiElement.scaled(1.0));
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
            var ext = ctx.TextExtents(text);
            ctx.MoveTo(x + (w - ext.Width) / 2, y + h / 2 + GuiElement.scaled(4));
            ctx.ShowText(text);
        }

        /// <summary>
        /// A full dim ring is drawn first. The coloured arc then starts at the top (-π/2) and runs
        /// in Cairo's positive direction, which on screen is clockwise. pct is clamped to 0..1, so
        /// 0.25 ends at angle 0, the three o'clock position, and 0 draws a zero-length arc.
        /// </summary>
        public static void DrawRadialProgress(Context ctx, double cx, double cy, double r, double pct, RGBA color)
        {
            ctx.Save();
            ctx.SetSourceRGBA(0.15, 0.14, 0.12, 0.6);
            ctx.LineWidth = GuiElement.scaled(3.5);
            ctx.Arc(cx, cy, r, 0, 2 * Math.PI);
            ctx.Stroke();
            double sweep = -Math.PI / 2 + 2 * Math.PI * Math.Max(0, Math.Min(1, pct));
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.LineWidth = GuiElement.scaled(3.5);
            ctx.Arc(cx, cy, r, -Math.PI / 2, sweep);
            ctx.Stroke();
            ctx.Restore();
        }

        /// <summary>
        /// The stops fade from transparent at both ends to the given alpha at the midpoint. The
        /// pattern is disposed after the stroke.
        /// </summary>
        public static void DrawSilverDivider(Context ctx, double x, double y, double w, double alpha = 0.2)
        {
            ctx.Save();
            var pat = new LinearGradient(x, y, x + w, y);
            pat.AddColorStop(0, new Cairo.Color(0.65, 0.62, 0.58, 0.0));
            pat.AddColorStop(0.5, new Cairo.Color(0.65, 0.62, 0.58, alpha));
            pat.AddColorStop(1, new Cairo.Color(0.65, 0.62, 0.58, 0.0));
            ctx.SetSource(pat);
            ctx.LineWidth = GuiElement.scaled(1.0);
            ctx.MoveTo(x, y);
            ctx.LineTo(x + w, y);
            ctx.Stroke();
            pat.Dispose();
            ctx.Restore();
        }

        /// <summary>
        /// Clips to the rounded rectangle and fills it with a radial gradient that is clear within
        /// 0.25 of the larger side from the centre and reaches 35% black at 0.75. Example: a
        /// 400x200 panel is clear within 100 units of the centre, and its left and right edges (200
        /// away) sit halfway along the ramp at about 0.175 alpha.
        /// </summary>
        public static void DrawVignette(Context ctx, double x, double y, double w, double h, double r)
        {
            ctx.Save();
            ArcanumGuiTheme.RoundedRectPath(ctx, x, y, w, h, r);
            ctx.Clip();
            double vm = GuiElement.scaled(40);
            var grad = new RadialGradient(x + w / 2, y + h / 2, Math.Max(w, h) * 0.25, x + w / 2, y + h / 2, Math.Max(w, h) * 0.75);
            grad.AddColorStop(0, new Cairo.Color(0, 0, 0, 0));
            grad.AddColorStop(1, new Cairo.Color(0, 0, 0, 0.35));
            ctx.SetSource(grad);
            ctx.Rectangle(x, y, w, h);
            ctx.Fill();
            ctx.Restore();
        }

        /// <summary>
        /// Greedy word wrap. Blank text gives an empty list, and non-blank text with a maxWidth of
        /// zero or less comes back as one entry. Lines split on '\n', blank paragraphs are dropped,
        /// and runs of spaces collapse. A word wider than maxWidth is never split; it simply gets
        /// its own line.
        /// </summary>
        public static List<string> WrapText(Context ctx, string text, double maxWidth)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text) || maxWidth <= 0)
            {
                if (!string.IsNullOrWhiteSpace(text)) result.Add(text);
                return result;
            }
            var paragraphs = text.Split('\n');
            foreach (var para in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(para)) continue;
                var words = para.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                var sb = new StringBuilder();
                foreach (var word in words)
                {
                    string candidate = sb.Length > 0 ? sb + " " + word : word;
                    // If the candidate fits, the word joins the current line. Otherwise the
                    // current line is emitted and the word starts a new one.
                    if (ctx.TextExtents(candidate).Width <= maxWidth)
                    {
                        if (sb.Length > 0) sb.Append(' ');
                        sb.Append(word);
                    }
                    else
                    {
                        if (sb.Length > 0) result.Add(sb.ToString());
                        sb.Clear();
                        sb.Append(word);
                    }
                }
                if (sb.Length > 0) result.Add(sb.ToString());
            }
            return result;
        }

        /// <summary>
        /// A blank code gives "???". Everything up to and including the first colon is removed,
        /// dashes and underscores become spaces, and each word's first letter is uppercased while
        /// the rest is left as is. Example: "mod:ice-king_alpha" becomes "Ice King Alpha".
        /// </summary>
        public static string FormatRawBossName(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return "???";
            int alpha = code.IndexOf(':');
            if (alpha >= 0) code = code.Substring(alpha + 1);
            code = code.Replace('-', ' ').Replace('_', ' ');
            var words = code.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
                if (words[i].Length > 0)
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            return string.Join(" ", words);
        }

        /// <summary>
        /// Returns true for blank input, or for a name that has no space and is unchanged by
        /// lowercasing. Example: "mod:boss1" is true, while "Boss1" and "ice king" are false.
        /// </summary>
        public static bool LooksLikeRawCode(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            return !name.Contains(" ") && name.Equals(name.ToLowerInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Zero or negative time gives "-". At 3600 s or more it shows total hours and minutes, so
        /// hours can exceed 24; from 60 s it shows minutes and seconds; otherwise seconds only.
        /// Components are truncated, so 3725 s gives (1, 2), 90 s gives (1, 30) and 59.9 s gives
        /// 59.
        /// </summary>
        public static string FormatTime(double seconds)
        {
            if (seconds <= 0) return "-";
            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalMinutes >= 60) return LocalizationUtils.GetSafe("brinevan:time-hm", (int)ts.TotalHours, ts.Minutes);
            if (ts.TotalSeconds >= 60) return LocalizationUtils.GetSafe("brinevan:time-ms", ts.Minutes, ts.Seconds);
            return LocalizationUtils.GetSafe("brinevan:time-s", ts.Seconds);
        }

        /// <summary>
        /// Ratios of 0.7 and above, including 1 and over, are green; 0.3 to below 0.7 is yellow;
        /// anything lower is red. Example: 0.5 is yellow. NaN fails every comparison and falls
        /// through to red.
        /// </summary>
        public static RGBA GetQuestProgressColor(double ratio)
        {
            if (ratio >= 1.0) return new RGBA(0.55, 0.82, 0.45, 1.0);
            if (ratio >= 0.7) return new RGBA(0.55, 0.82, 0.45, 1.0);
            if (ratio >= 0.3) return new RGBA(0.95, 0.82, 0.45, 1.0);
            return new RGBA(0.95, 0.55, 0.45, 1.0);
        }

        /// <summary>
        /// Tiers 0 to 6 each have their own colour, and any other value, including negatives,
        /// reuses tier 0's grey.
        /// </summary>
        public static RGBA GetRarityColor(int rarity) => rarity switch
        {
            0 => new RGBA(0.56, 0.56, 0.56, 1.0),
            1 => new RGBA(0.47, 0.87, 0.47, 1.0),
            2 => new RGBA(0.33, 0.6, 1.0, 1.0),
            3 => new RGBA(0.67, 0.33, 1.0, 1.0),
            4 => new RGBA(1.0, 0.67, 0.0, 1.0),
            5 => new RGBA(1.0, 0.2, 0.33, 1.0),
            6 => new RGBA(1.0, 0.03, 0.91, 1.0),
            _ => new RGBA(0.56, 0.56, 0.56, 1.0)
        };
    }
}
