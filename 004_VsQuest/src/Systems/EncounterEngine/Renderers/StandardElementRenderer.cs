/*
 * Draws and measures one-line encounter HUD rows through a shared Cairo context: an optional icon
 * on the left, the resolved text, an optional progress bar and, for timers, a right-aligned
 * elapsed readout. Draw and both Measure methods first fetch the snapshot, element and definition
 * from their args, return 0 when no snapshot comes back, then lowercase the element type and
 * branch on it. "difficulty-badge" is drawn as a centered pill, while "timer" and "fight-timer"
 * widths are measured against sample snapshots. When the resolved text is empty, Draw and
 * MeasureHeight give 30 percent of a line, except for the badge.
 */
using ArcanumLib.Gui.Hud;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace VsQuest.Systems.EncounterEngine.Renderers
{
    /// <summary>
    /// Renders single-line HUD elements using the context-based IHudRenderContext.
    /// Handles the bulk of standard element types that share the same layout:
    /// icon-left, text, optional bar.
    /// </summary>
    internal sealed class StandardElementRenderer : IHudElementRenderer
    {
        /// <summary>
        /// Empty list, so this renderer names no element types through this property.
        /// </summary>
        public IReadOnlyList<string> SupportedTypes { get; } = System.Array.Empty<string>();

        /// <summary>
        /// Returns the vertical space used: the layout line height (20 when unset), scaled and
        /// multiplied by fontScale. The badge always takes a full line, even when its text is empty
        /// and nothing is drawn.
        /// </summary>
        public double Draw(HudElementRenderArgs args)
        {
            var snap = EncounterRendererHelpers.Snap(args);
            if (snap == null) return 0;
            var el = EncounterRendererHelpers.El(args);
            var def = EncounterRendererHelpers.Def(args);
            // Lowercasing makes the type checks case-insensitive. A null type becomes "" and takes
            // the plain line path.
            var type = el.type?.ToLowerInvariant() ?? "";

            // difficulty-badge draws its own background pill
            if (type == "difficulty-badge")
            {
                var badgeText = EncounterHudTextResolver.ResolveElementText(el, snap, def);
                if (!string.IsNullOrEmpty(badgeText))
                    DrawDifficultyBadge(args, badgeText);
                return GuiElement.scaled(args.Layout.lineHeight ?? 20) * el.fontScale;
            }

            var text = EncounterHudTextResolver.ResolveElementText(el, snap, def);
            // An empty row still takes 30 percent of a line, e.g. 20 × 0.3 = 6 before scaling at
            // fontScale 1.
            if (string.IsNullOrEmpty(text)) return GuiElement.scaled(args.Layout.lineHeight ?? 20) * 0.3 * el.fontScale;
            DrawElementLine(args, text, el, snap);
            return GuiElement.scaled(args.Layout.lineHeight ?? 20) * el.fontScale;
        }

        /// <summary>
        /// Applies the same height rules as Draw, so layout and drawing agree on which rows shrink.
        /// </summary>
        public double MeasureHeight(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;
            var el = EncounterRendererHelpers.ElM(args);
            var def = EncounterRendererHelpers.DefM(args);
            var type = el.type?.ToLowerInvariant() ?? "";

            double lineH = (args.Layout.lineHeight ?? 20) * el.fontScale;

            // The badge height does not depend on its text, matching Draw.
            if (type == "difficulty-badge") return lineH;

            var text = EncounterHudTextResolver.ResolveElementText(el, snap, def);
            if (string.IsNullOrEmpty(text)) return lineH * 0.3;

            return lineH;
        }

        /// <summary>
        /// Minimum width is the icon slot plus the widest text line plus a trailing reserve for the
        /// bar or margin.
        /// </summary>
        public double MeasureMinWidth(HudElementMeasureArgs args)
        {
            var snap = EncounterRendererHelpers.SnapM(args);
            if (snap == null) return 0;
            var el = EncounterRendererHelpers.ElM(args);
            var def = EncounterRendererHelpers.DefM(args);
            var theme = args.Theme as EncounterHudTheme;
            var ctx = args.Context;

            var type = el.type?.ToLowerInvariant() ?? "";

            // Timer text changes as time passes, so its width is measured over sample snapshots
            // rather than the current one.
            if (type == "fight-timer" || type == "timer") return MeasureTimerLikeWidth(args, el, type, snap, theme, def, ctx);

            var text = EncounterHudTextResolver.ResolveElementText(el, snap, def);
            if (string.IsNullOrEmpty(text)) return 0;

            // The icon slot is reserved when the element names an icon or its type has a built-in
            // one, as in the drawing path.
            double iconExtra = (!string.IsNullOrWhiteSpace(el.icon) || EncounterHudPanel.TypeHasIcon(type))
                ? args.IconSize + args.IconGap + 2 : 0;

            // TextExtents reads the context's current font, so the face and size must be set
            // before measuring.
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(13 * el.fontScale);

            double maxW = 0;
            // Each line is trimmed and measured on its own, and blank lines are skipped. XBearing
            // + Width is the right edge of the ink from the origin, so only the widest line
            // counts.
            var lines = text.Split('\n');
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var te = ctx.TextExtents(line.Trim());
                maxW = Math.Max(maxW, te.XBearing + te.Width);
            }

            // Reserves 64 for a bar; otherwise only a small right margin.
            double barExtra = el.showBar ? 64 : 6;
            return iconExtra + maxW + barExtra;
        }

        /// <summary>
        /// A fight-timer is measured in bold at the theme's timer font size (14 if unset), ignoring
        /// fontScale. A plain timer uses the normal 13 × fontScale font.
        /// </summary>
        private static double MeasureTimerLikeWidth(HudElementMeasureArgs args, EncounterHudElement el, string type, EncounterHudSnapshot snap, EncounterHudTheme? theme, EncounterDefinition def, Cairo.Context ctx)
        {
            double iconW = (!string.IsNullOrWhiteSpace(el.icon) || EncounterHudPanel.TypeHasIcon(type))
                ? args.IconSize + args.IconGap + 2 : 0;

            if (type == "fight-timer")
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(theme?.fonts?.timer ?? 14);
            }
            else
            {
                ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(13 * el.fontScale);
            }

            double maxTextW = 0;
            // Takes the widest trimmed line across every candidate snapshot and skips candidates
            // whose text resolves empty, so the reserved width fits each sample.
            foreach (var sampleSnap in EncounterHudPanel.TimerWidthCandidates())
            {
                var labelTextSample = EncounterHudTextResolver.ResolveElementText(el, sampleSnap, def);
                if (string.IsNullOrEmpty(labelTextSample)) continue;
                var lines = labelTextSample.Split('\n');
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var te = ctx.TextExtents(line.Trim());
                    maxTextW = Math.Max(maxTextW, te.XBearing + te.Width);
                }
            }

            double elapsedExtra = 0;
            if (el.showElapsed)
            {
                // Previews the elapsed readout with a fixed sample duration, the element's format
                // and an optional "label: " prefix, in the same way DrawElementLine builds it.
                var preview = EncounterHudPanel.FormatTimeMs(35_999_000, el.elapsedFormat);
                var elapsedLabel = string.IsNullOrWhiteSpace(el.elapsedTextKey) ? "" : LocalizationUtils.GetSafeMatching(el.elapsedTextKey, "");
                var previewText = string.IsNullOrWhiteSpace(elapsedLabel) ? preview : elapsedLabel + ": " + preview;
                var elapsedExtents = ctx.TextExtents(previewText);
                elapsedExtra = elapsedExtents.XBearing + elapsedExtents.Width;
            }

            // Reserve for a bar (52) or margin (8), plus the elapsed readout, plus a 6 gap.
            double barExtra = el.showBar ? 52 + elapsedExtra + 6 : 8 + elapsedExtra + 6;
            return iconW + maxTextW + barExtra;
        }

        static void DrawElementLine(HudElementRenderArgs args, string text, EncounterHudElement element, EncounterHudSnapshot snap)
        {
            var ctx = args.Context;
            var theme = args.RenderContext;
            var layout = args.Layout;
            double fontScale = element.fontScale;
            double iconSize = args.IconSize;
            double lineH = GuiElement.scaled(layout.lineHeight ?? 20);
            // midY is the row's vertical center; the icon, text and bar are all placed relative to
            // it.
            double midY = args.Y + lineH * fontScale / 2;

            string type = element.type?.ToLowerInvariant() ?? "";
            // With no explicit icon, the type name is used as the icon key.
            string iconKey = element.icon?.ToLowerInvariant() ?? type;
            ArcanumLib.Gui.Theme.RGBA iconColor = theme.ThemeRGBA("accent");
            ArcanumLib.Gui.Theme.RGBA accentBar = theme.ThemeRGBA("accentSecondary");
            // Defaults: text and icon tint use accentSecondary, the bar uses accent, and the label
            // uses the element's secondary text color. The cases below override these per type.
            ArcanumLib.Gui.Theme.RGBA accentText = accentBar;
            ArcanumLib.Gui.Theme.RGBA secondaryText = theme.ResolveTextColor(element, "textSecondary");
            FontWeight fontWeight = FontWeight.Normal;
            double fontSize = 13 * fontScale;
            double barFill = 0;
            ArcanumLib.Gui.Theme.RGBA barColor = iconColor;
            bool showElapsed = false;
            long elapsedMs = 0;

            switch (type)
            {
                case "wave-counter":
                    if (snap.totalWaves > 0)
                    {
                        accentText = iconColor;
                        // The wave is shown one-based: currentWave 2 of 5 fills (2 + 1) / 5 = 0.6.
                        // With totalWaves 0, the bar stays empty and the default tint remains.
                        barFill = (snap.currentWave + 1.0) / snap.totalWaves;
                        barColor = theme.ThemeRGBA("accent");
                    }
                    break;

                case "kill-counter":
                    {
                        int killed = snap.killedMobCount;
                        // Negative kill counts are clamped to 0. A totalMobCount of 0 leaves the
                        // fill at 0 instead of dividing by zero.
                        if (killed < 0) killed = 0;
                        if (snap.totalMobCount > 0)
                            barFill = (double)killed / snap.totalMobCount;
                        barColor = theme.ThemeRGBA("success");
                    }
                    break;

                case "timer":
                    {
                        accentText = iconColor;
                        long timeLimitMs = 0;
                        long remainingMs = 0;
                        // Only statuses 5, 1 and 2 set a limit. Under status 1, timeLimitMs is
                        // used when positive and speedkillLimitMs otherwise. Any other status
                        // leaves the limit at 0, so there is no fill, no color change and no
                        // elapsed readout.
                        if (snap.status == 5)
                        {
                            timeLimitMs = snap.timeLimitMs;
                            remainingMs = timeLimitMs - snap.elapsedMs;
                        }
                        else if (snap.status == 1)
                        {
                            timeLimitMs = snap.timeLimitMs > 0 ? snap.timeLimitMs : snap.speedkillLimitMs;
                            remainingMs = timeLimitMs - snap.elapsedMs;
                        }
                        else if (snap.status == 2)
                        {
                            // Math.Max(1, …) keeps the divisor positive. The ratio is 1 while the
                            // cooldown is positive and 0 once it reaches 0.
                            timeLimitMs = Math.Max(1, snap.cooldownRemainingMs);
                            remainingMs = snap.cooldownRemainingMs;
                        }
                        if (timeLimitMs > 0)
                        {
                            // Example: a 60000 ms limit with 45000 ms elapsed leaves a ratio of
                            // 0.25. That ratio is not above 0.25, so the color is danger. The fill
                            // is 0.25 with countdown and 0.75 without.
                            double remainRatio = Math.Max(0, Math.Min(1, (double)remainingMs / timeLimitMs));
                            barFill = element.countdown ? remainRatio : (1 - remainRatio);
                            if (snap.status == 2) barColor = theme.ThemeRGBA("textSecondary");
                            else if (remainRatio > 0.5) barColor = theme.ThemeRGBA("success");
                            else if (remainRatio > 0.25) barColor = theme.ThemeRGBA("accent");
                            else barColor = theme.ThemeRGBA("danger");
                            // The label text takes the same color as the bar.
                            secondaryText = barColor;
                            if (element.showElapsed) { elapsedMs = theme.InterpolatedElapsedMs(); showElapsed = true; }
                        }
                    }
                    break;
            }

            // A parsable iconColor on the element overrides the icon tint for every type.
            if (EncounterHudPanel.TryParseColor(element.iconColor, out var elementIconColor))
                accentText = elementIconColor;

            double textX = args.X;
            double iconSlotCenter = args.X + iconSize * 0.5 + GuiElement.scaled(2);
            // The text moves right past the icon slot only when DrawIcon reports that it drew
            // something.
            if (theme.DrawIcon(ctx, iconKey, iconSlotCenter, midY, iconSize, accentText, iconColor))
                textX = args.X + iconSize + args.IconGap + GuiElement.scaled(2);

            ctx.SelectFontFace("Sans", FontSlant.Normal, fontWeight);
            ctx.SetFontSize(GuiElement.scaled(fontSize));
            ctx.SetSourceRGBA(secondaryText.R, secondaryText.G, secondaryText.B, secondaryText.A);
            var textExtents = ctx.TextExtents(text);
            // Subtracting half the ink height and YBearing puts the text's ink box centered on
            // midY.
            ctx.MoveTo(textX, midY - textExtents.Height / 2.0 - textExtents.YBearing);
            ctx.ShowText(text);

            string? elapsedPreview = null;
            string? elapsedPrefix = null;
            string? elapsedPreviewText = null;
            double elapsedWidth = 0;
            if (showElapsed)
            {
                elapsedPreview = EncounterHudPanel.FormatTimeMs(elapsedMs, element.elapsedFormat);
                if (!string.IsNullOrWhiteSpace(element.elapsedTextKey)) elapsedPrefix = LocalizationUtils.GetSafeMatching(element.elapsedTextKey, "");
                elapsedPreviewText = string.IsNullOrWhiteSpace(elapsedPrefix) ? elapsedPreview : elapsedPrefix + ": " + elapsedPreview;
                var previewExtents = ctx.TextExtents(elapsedPreviewText);
                elapsedWidth = previewExtents.XBearing + previewExtents.Width;
            }

            // The bar stops 6 scaled units before the right edge, and further left when an elapsed
            // readout needs room plus a 4 gap.
            double barRightReserve = args.X + args.W - GuiElement.scaled(6);
            if (showElapsed && elapsedWidth > 0)
                barRightReserve -= elapsedWidth + GuiElement.scaled(4);

            if (element.showBar)
            {
                // The bar starts 8 scaled units after the text's ink ends.
                double barX = textX + textExtents.XBearing + textExtents.Width + GuiElement.scaled(8);
                double barW = barRightReserve - barX;
                // The bar is skipped when less than 40 scaled units remain, so a long label hides
                // it rather than squeezing it.
                if (barW > GuiElement.scaled(40))
                {
                    double barH = GuiElement.scaled(4);
                    double barY = midY + GuiElement.scaled(3);
                    double barMaxW = barW;
                    double cornerRadius = GuiElement.scaled(2);
                    // The background track spans the full width, and the colored fill is drawn
                    // over it only when its width is positive.
                    double barFillW = Math.Max(0, barMaxW * barFill);
                    var barBg = theme.ThemeRGBA("barBg").WithAlpha(0.85);
                    ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY - barH / 2.0, barMaxW, barH, cornerRadius, barBg);
                    if (barFillW > 0)
                        ArcanumGuiTheme.FillRoundedRect(ctx, barX, barY - barH / 2.0, barFillW, barH, cornerRadius, barColor.WithAlpha(0.95));
                }
            }

            if (showElapsed && !string.IsNullOrWhiteSpace(elapsedPreviewText))
            {
                var elapsedColor = theme.ResolveTextColor(element, "textSecondary").WithAlpha(0.95);
                ctx.SetSourceRGBA(elapsedColor.R, elapsedColor.G, elapsedColor.B, elapsedColor.A);
                var wExtents = ctx.TextExtents(elapsedPreviewText);
                // The elapsed text is right-aligned so that its ink ends 6 scaled units inside the
                // row, the same margin the bar reserve uses.
                double tx = args.X + args.W - GuiElement.scaled(6) - (wExtents.XBearing + wExtents.Width);
                ctx.MoveTo(tx, midY - wExtents.Height / 2.0 - wExtents.YBearing);
                ctx.ShowText(elapsedPreviewText);
            }
        }

        /// <summary>
        /// Draws the badge text bold at 12 in a translucent accent pill with an accent outline,
        /// centered horizontally in the row width and vertically in the line height.
        /// </summary>
        static void DrawDifficultyBadge(HudElementRenderArgs args, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var ctx = args.Context;
            ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            var te = ctx.TextExtents(text);
            double padX = GuiElement.scaled(12), padY = GuiElement.scaled(4);
            // The box is the text's ink size plus 12 of horizontal and 4 of vertical padding on
            // each side.
            double boxW = te.Width + padX * 2;
            double boxH = te.Height + padY * 2;
            double boxX = args.X + (args.W - boxW) / 2;
            double boxY = args.Y + (GuiElement.scaled(args.Layout.lineHeight ?? 20) - boxH) / 2;
            double radius = GuiElement.scaled(4);
            var col = args.RenderContext.ThemeRGBA("accent");
            ArcanumGuiTheme.FillRoundedRect(ctx, boxX, boxY, boxW, boxH, radius, col.WithAlpha(0.25));
            // The half-pixel offset and 1-smaller size keep the outline inside the fill and
            // aligned to pixel centers for a crisp stroke.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, boxX + 0.5, boxY + 0.5, boxW - 1, boxH - 1, radius, col.WithAlpha(0.7), GuiElement.scaled(1));
            ctx.SetSourceRGBA(col.R, col.G, col.B, col.A);
            // Subtracting YBearing turns the top of the ink box into the baseline position Cairo's
            // MoveTo expects.
            ctx.MoveTo(boxX + padX, boxY + (boxH - te.Height) / 2 - te.YBearing);
            ctx.ShowText(text);
        }
    }
}
