/*
 * Draws the seals tab of the player profile dialog as a horizontally scrolled row of cards, one
 * per seal collection, each with a title, an optional reward chip, an icon, a progress bar, a
 * next-milestone line, a description and a rewards row. Per-seal progress and wrapped card text
 * are cached, so repeated repaints only redo the drawing. DrawSealsTab appends each visible card's
 * bounds to a shared list, and the per-slot hover callbacks read that list, so hover overlays
 * depend on the content pass having run. A one-time main-thread task composes the seal detail view
 * while the dialog is closed and then restores the previous tab state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Gui.Icons;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Achievements;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Static colors shared with the other drawing code of this partial dialog class.
        /// </summary>
        private static readonly Cairo.Color MythicGradientFrom = new Cairo.Color(1.0, 0.2, 0.33);
        private static readonly Cairo.Color MythicGradientTo = new Cairo.Color(0.5, 0.05, 0.16);
        private static readonly Cairo.Color ArchaicGradientA = new Cairo.Color(0x8B / 255.0, 0x00, 0x8B / 255.0);
        private static readonly Cairo.Color ArchaicGradientB = new Cairo.Color(1, 0, 1);
        private static readonly Cairo.Color ArchaicGradientC = new Cairo.Color(0.8, 0, 0.8);
        private static readonly Cairo.Color ArchaicGradientD = new Cairo.Color(1, 0x08 / 255.0, 0xE8 / 255.0);
        /// <summary>
        /// Muted, slightly transparent tint for stat icons.
        /// </summary>
        private static readonly RGBA StatIconColor = new RGBA(0.78, 0.75, 0.70, 0.85);

        #region Seal tab
        /// <summary>
        /// Paints the seals tab into the given rectangle: an empty message, the detail view of the
        /// selected seal, or the scrolled card row with its scrollbar.
        /// </summary>
        private void DrawSealsTab(Context ctx, double x, double y, double w, double h)
        {
            double pad = GuiElement.scaled(ContentPad);
            // Icon positions are rebuilt on every paint, so the list starts empty here.
            _sealItemIcons.Clear();

            // Achievement metadata is only prepared once the client catalog has entries; without
            // the system or a catalog, progress below counts nothing.
            AchievementSystem achSystem = capi.ModLoader.GetModSystem<AchievementSystem>();
            if (achSystem?.ClientCatalog != null && achSystem.ClientCatalog.Count > 0)
                EnsureAchievementMetadata(achSystem);

            var seals = GetSealCollections();
            // Without seal collections only the localized placeholder line is drawn, and no
            // scrollbar bounds are stored.
            if (seals == null || seals.Count == 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(13));
                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 1);
                ctx.MoveTo(x + pad, y + pad + GuiElement.scaled(14));
                ctx.ShowText(L("brinevan:profile-seals-none"));
                return;
            }

            // Detail mode replaces the grid. If the selected id no longer matches any seal,
            // DrawSealDetail receives null.
            if (_showingSealDetail && !string.IsNullOrWhiteSpace(_selectedSealId))
            {
                var sel = seals.FirstOrDefault(s => s.id == _selectedSealId);
                DrawSealDetail(ctx, x, y, w, h, sel);
                return;
            }

            // Grid of 3 columns in a horizontal scroll row
            double rowPad = 0;
            double colGap = GuiElement.scaled(14.0);
            // Three cards share the width after padding and two gaps, but never narrower than 160
            // scaled. With w 500, pad 16 and gap 14: (500-32-28)/3 = 146.7, raised to 160.
            double cardW = Math.Max(GuiElement.scaled(160.0), (w - pad * 2 - colGap * 2) / 3.0);
            double strideW = cardW + colGap;
            // Adding one gap cancels the missing trailing gap. In the example above, (468+14)/174
            // = 2.77, so 2 columns fit. At least one column is always shown.
            int viewportCols = Math.Max(1, (int)((w - pad * 2 + colGap) / strideW));
            // The offset is clamped so the last page is full. With 5 seals and 2 columns it stays
            // within 0..3.
            if (_sealScrollOffset < 0) _sealScrollOffset = 0;
            if (_sealScrollOffset > Math.Max(0, seals.Count - viewportCols))
                _sealScrollOffset = Math.Max(0, seals.Count - viewportCols);

            int startIndex = _sealScrollOffset;
            int endIndex = Math.Min(startIndex + viewportCols, seals.Count);

            double rowY = y + pad + rowPad + GuiElement.scaled(10.0);
            double scrollAreaH = h - pad * 2 - rowPad - GuiElement.scaled(10.0);
            double cardG = GuiElement.scaled(4.0);
            // Card height fills the row area less the top margin, but is capped at 374 scaled.
            double cardH = Math.Min(
                GuiElement.scaled(374.0),
                scrollAreaH - GuiElement.scaled(DialogTopMargin));

            // The clip keeps card content inside the row. It is undone by the Restore after the
            // loop.
            ctx.Save();
            ctx.Rectangle(x + pad, rowY, w - pad * 2, scrollAreaH);
            ctx.Clip();

            for (int i = startIndex; i < endIndex; i++)
            {
                var seal = seals[i];
                // Cards are placed by slot position (index minus offset), so the first visible
                // seal always sits at the left edge.
                double cardX = x + pad + (i - startIndex) * strideW;
                double cardY = rowY;

                var progress = GetSealProgress(seal, achSystem);
                bool sealComplete = progress.complete;
                // "Current" is the same as complete here, so every isCurrent branch below styles
                // completed seals.
                bool isCurrent = sealComplete;
                // Stored in slot order. DrawSealHoverOverlay looks up these bounds by slot to draw
                // on top of the same card.
                _cardBounds.Add((cardX, cardY, cardW, cardH));
                bool isHovered = false;

                // Completed cards get an accent glow behind the card body.
                if (isCurrent || isHovered)
                {
                    float glowA = isCurrent ? (isHovered ? 0.28f : 0.14f) : 0.08f;
                    ArcanumGuiTheme.DrawGlow(ctx, cardX, cardY, cardW, cardH, cardG,
                        GuiElement.scaled(6), isCurrent
                            ? ArcanumGuiTheme.Accent.WithAlpha(glowA)
                            : ArcanumGuiTheme.BorderSilver.WithAlpha(glowA));
                }

                // Fill, top band and border colors are picked from the completion state. Completed
                // cards get the warmest, most opaque fill.
                var cardFill = sealComplete
                    ? new RGBA(0.22, 0.18, 0.10, isHovered ? 0.65 : 0.55)
                    : isCurrent
                        ? new RGBA(0.18, 0.16, 0.13, 0.50)
                        : new RGBA(0.14, 0.12, 0.10, 0.45);

                var cardTop = sealComplete
                    ? new RGBA(0.10, 0.08, 0.05, isHovered ? 0.6 : 0.5)
                    : isCurrent
                        ? new RGBA(0.10, 0.09, 0.08, 0.48)
                        : new RGBA(0.07, 0.07, 0.09, 0.45);

                bool isSelected = false; // seal grid doesn't have selection
                if (isSelected)
                {
                    cardTop = new RGBA(cardTop.R * 0.85, cardTop.G * 0.85, cardTop.B * 0.85, cardTop.A);
                    cardFill = new RGBA(cardFill.R * 0.85, cardFill.G * 0.85, cardFill.B * 0.85, cardFill.A);
                }

                var cardBorder = sealComplete
                    ? new RGBA(0.85, 0.88, 0.92, isHovered ? 0.7 : 0.45)
                    : isCurrent
                        ? ArcanumGuiTheme.BorderSilver.WithAlpha(isHovered ? 0.5 : 0.45)
                        : ArcanumGuiTheme.BorderSilver.WithAlpha(0.25);

                ArcanumGuiTheme.DrawCardBackground(ctx, cardX, cardY, cardW, cardH, cardG,
                    cardFill, cardTop, cardBorder, GuiElement.scaled(1));
                ArcanumGuiTheme.DrawInnerHighlight(ctx, cardX + 0.5, cardY + 0.5, cardW - 1, cardH - 1, cardG,
                    isHovered ? 0.10 : 0.06);

                // Incomplete cards get a dark wash over the whole card and a lock icon near the
                // top-right corner.
                if (!sealComplete)
                {
                    ArcanumGuiTheme.FillRoundedRect(ctx, cardX, cardY, cardW, cardH, cardG, new RGBA(0.04, 0.04, 0.05, 0.22));
                }

                if (!sealComplete)
                {
                    CustomIconRegistry.TryDraw("vsquest:profile-lock", ctx,
                        cardX + cardW - GuiElement.scaled(20), cardY + GuiElement.scaled(20),
                        GuiElement.scaled(9), new RGBA(0.45, 0.42, 0.38, 0.7));
                }

                // Title, reward label and wrapped description come from a cache keyed by seal id
                // and card width.
                var textData = GetSealCardTextData(ctx, seal, cardW);

                double sealInnerPad = GuiElement.scaled(DialogTopMargin);
                double textY = cardY + GuiElement.scaled(22.0);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(14.0));
                ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
                // The title wraps within the card width minus 34 scaled on each side.
                double titleMaxWidth = cardW - GuiElement.scaled(34.0) * 2;
                List<string> titleLines = PlayerProfileDrawing.WrapText(ctx, textData.title, titleMaxWidth);
                // At most two title lines are shown. The block always reserves two lines, so a
                // one-line title starts half a line lower and sits vertically centered.
                if (titleLines.Count > 2) titleLines = titleLines.GetRange(0, 2);
                double titleLineHeight = GuiElement.scaled(ContentPad);
                double titleBlockH = titleLineHeight * 2;
                double lineY = textY + (titleBlockH - titleLines.Count * titleLineHeight) / 2;
                foreach (string line in titleLines)
                {
                    // The baseline moves down before each line is drawn and is then raised 4
                    // scaled. Each line is centered on its own measured width.
                    lineY += titleLineHeight;
                    double lineW = GetTextWidth(ctx, line);
                    ctx.MoveTo(cardX + (cardW - lineW) / 2, lineY - GuiElement.scaled(4));
                    ctx.ShowText(line);
                }
                textY += titleBlockH + GuiElement.scaled(4);

                // The reward chip is only drawn when the seal grants a title. Its label is
                // truncated to fit, and the corner radius is half the chip height, which gives it
                // a pill shape.
                if (!string.IsNullOrWhiteSpace(seal.titleReward))
                {
                    string rewardLabel = textData.rewardTitle;
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(GuiElement.scaled(9));
                    double chipH = GuiElement.scaled(15);
                    rewardLabel = TruncateText(ctx, rewardLabel, cardW - sealInnerPad * 2 - GuiElement.scaled(10));
                    double chipW = GetTextWidth(ctx, rewardLabel) + GuiElement.scaled(10);
                    double chipX = cardX + (cardW - chipW) / 2;
                    ArcanumGuiTheme.FillRoundedRect(ctx, chipX, textY, chipW, chipH, chipH / 2,
                        isCurrent ? ArcanumGuiTheme.Accent.WithAlpha(0.25) : ArcanumGuiTheme.SurfaceCard.WithAlpha(0.4));
                    ArcanumGuiTheme.StrokeRoundedRect(ctx, chipX + 0.5, textY + 0.5, chipW - 1, chipH - 1, chipH / 2,
                        isCurrent ? ArcanumGuiTheme.Accent.WithAlpha(0.5) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.2),
                        GuiElement.scaled(1));
                    ctx.SetSourceRGBA(0.95, 0.82, 0.45, isCurrent ? 1 : 0.5);
                    ctx.MoveTo(chipX + (chipW - GetTextWidth(ctx, rewardLabel)) / 2,
                        textY + chipH / 2 + GuiElement.scaled(3));
                    ctx.ShowText(rewardLabel);
                }
                // This advance applies even without a chip, so icons line up across cards whether
                // or not a reward exists.
                textY += GuiElement.scaled(15.0);

                // The icon is 17% of card height, at least 34 scaled, and never over 40% of card
                // width. For a 213×374 card: min(85.2, max(34, 63.6)) = 63.6.
                double iconSize = Math.Min(cardW * 0.40, Math.Max(GuiElement.scaled(34.0), cardH * 0.17));
                double iconHoverRadius = iconSize * 0.95;
                // textY is moved to the icon's center, since the icon is drawn around that point.
                // It then moves past the icon's lower half.
                textY += GuiElement.scaled(DialogTopMargin) + iconHoverRadius;
                var iconColor = isCurrent
                    ? new RGBA(0.9, 0.92, 0.95, 1)
                    : new RGBA(0.9, 0.92, 0.95, 0.55);
                DrawSealIconCached(ctx, seal.id, seal.sealIcon, cardX + cardW / 2, textY, iconSize, iconColor);
                textY += iconHoverRadius + GuiElement.scaled(14.0);

                int done = progress.done;
                int total = progress.total;
                // The bar and milestone line only appear for seals with achievements, so the
                // division below never has a zero total.
                if (total > 0)
                {
                    double barW = cardW - sealInnerPad * 2 - GuiElement.scaled(DialogTopMargin);
                    double barH = GuiElement.scaled(10.0);
                    double ratio = (double)done / total;
                    PlayerProfileDrawing.DrawProgressBar(ctx,
                        cardX + (cardW - barW) / 2, textY, barW, barH, barH / 2, ratio,
                        isCurrent
                            ? ArcanumGuiTheme.Accent.WithAlpha(0.8)
                            : ArcanumGuiTheme.StatusActive.WithAlpha(0.75),
                        new RGBA(0.08, 0.07, 0.06, 0.7),
                        $"{done}/{total}");
                    textY += barH + GuiElement.scaled(6.0);

                    // The next-milestone line is shown only when the seal has no rewards block,
                    // which would otherwise take the bottom of the card.
                    if (SealRewardsBlockH(seal) <= 0)
                    {
                        var nextMs = GetNextSealMilestone(seal, done, total);
                        if (nextMs.HasValue)
                        {
                            textY += GuiElement.scaled(DialogTopMargin);
                            var (label, target, unlocked) = nextMs.Value;
                            // Once every milestone is reached, only the final label is shown.
                            // Otherwise the progress toward the pending target is appended.
                            string line = unlocked ? label : $"{label}: {done}/{target}";
                            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                            ctx.SetFontSize(GuiElement.scaled(10));
                            double glyphGap = GuiElement.scaled(14);
                            string trimmed = TruncateText(ctx, line, cardW - sealInnerPad * 2 - glyphGap);
                            double lineW = GetTextWidth(ctx, trimmed);
                            // The paw glyph and text are centered as one group. The glyph sits in
                            // the first 14 scaled of the group.
                            double groupX = cardX + (cardW - lineW - glyphGap) / 2;
                            ctx.SetSourceRGBA(0.95, 0.82, 0.45, unlocked ? 0.95 : 0.80);
                            VsQuest.Gui.Icons.Glyphs.ProfileGlyphs.Draw(ctx, "paw",
                                groupX + GuiElement.scaled(5), textY - GuiElement.scaled(3.5), GuiElement.scaled(5));
                            ctx.MoveTo(groupX + glyphGap, textY);
                            ctx.ShowText(trimmed);
                        }
                    }
                    textY += GuiElement.scaled(8.0);
                }

                if (textData.descriptionLines.Count > 0)
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(GuiElement.scaled(9.5));
                    ctx.SetSourceRGBA(0.78, 0.76, 0.72, 0.85);
                    double descLineH = GuiElement.scaled(DialogTopMargin);
                    // Description lines fill the space between the current position and the
                    // rewards block. With 50 of space and 12 per line, 4 lines fit, and a negative
                    // space yields 0 lines.
                    double descAreaH = cardY + cardH - sealInnerPad - SealRewardsBlockH(seal) - textY;
                    int maxDescLines = Math.Max(0, (int)(descAreaH / descLineH));
                    int descCount = Math.Min(maxDescLines, textData.descriptionLines.Count);
                    for (int li = 0; li < descCount; li++)
                    {
                        string dl = textData.descriptionLines[li];
                        // When lines are cut off, the last visible line gets an ellipsis and is
                        // truncated again to fit the card.
                        if (li == descCount - 1 && descCount < textData.descriptionLines.Count)
                            dl = TruncateText(ctx, dl + "…", cardW - sealInnerPad * 2);
                        textY += descLineH;
                        ctx.MoveTo(cardX + (cardW - GetTextWidth(ctx, dl)) / 2, textY);
                        ctx.ShowText(dl);
                    }
                }

                // The rewards row is pinned to the bottom of the card, above the inner padding,
                // whatever height the content above it used.
                DrawSealRewardsRow(ctx, seal, cardX, cardY + cardH - sealInnerPad - SealRewardsBlockH(seal),
                    cardW, progress.done, progress.total);
            }

            ctx.Restore();

            // Full row width without a trailing gap. For example, 5 seals with stride 174 and gap
            // 14 span 856.
            double contentSpan = seals.Count * strideW - colGap;
            double viewW = w - pad * 2;
            // The scrollbar appears only when the row is wider than the visible area. Otherwise no
            // horizontal scroll bounds are stored.
            bool sealsScrollBarVisible = contentSpan > viewW;
            if (sealsScrollBarVisible)
            {
                double bh = GuiElement.scaled(5.0);
                double bPosY = y + h - pad - bh;
                double trackW = viewW;
                double trackX = x + pad;
                double visibleRatio = (double)viewportCols / seals.Count;
                // The thumb width matches the visible share of seals, with a minimum of 2.5 bar
                // heights so it stays grabbable.
                double thumbW = Math.Max(bh * 2.5, trackW * visibleRatio);
                double maxOffsetItems = seals.Count - viewportCols;
                // The thumb moves along the free track in proportion to the offset. With offset 3
                // of a maximum 3, it touches the right end.
                double thumbX = trackX
                    + (maxOffsetItems > 0
                        ? (_sealScrollOffset / maxOffsetItems * (trackW - thumbW))
                        : 0);
                bool hover = IsHovering(trackX, bPosY, trackW, bh);
                PlayerProfileDrawing.DrawScrollbarVisual(ctx, trackX, bPosY, trackW, bh,
                    thumbX, bPosY, thumbW, bh, hover);
                // The stored tuple gives the input handling the track rectangle, the content and
                // view widths, the stride and a "seal" tag, so scrolling can work in card steps.
                _horizontalScrollBarBounds = (trackX, bPosY, trackW, bh, contentSpan, viewW, strideW, "seal");
            }
        }
        #endregion

        #region Seal helpers
        /// <summary>
        /// Counts how many of the seal's achievements are unlocked. Complete means a non-zero total
        /// with all of them done. A cached entry is returned unchanged, so the cache must be
        /// cleared before new unlocks can show. A result computed with no achievement system (0
        /// done) is cached as well.
        /// </summary>
        private (int done, int total, bool complete) GetSealProgress(CollectionDto seal, AchievementSystem achSystem)
        {
            if (_sealProgressCache.TryGetValue(seal.id, out var cached))
                return cached;

            int total = seal.achievements?.Count ?? 0, done = 0;
            if (total > 0 && achSystem != null)
            {
                var unlocked = GetDisplayUnlocked(achSystem);
                foreach (string id in seal.achievements)
                    if (unlocked.TryGetValue(id, out bool u) && u) done++;
            }
            bool complete = total > 0 && done == total;
            var result = (done, total, complete);
            _sealProgressCache[seal.id] = result;
            if (_sealCompletionCache == null)
                _sealCompletionCache = new Dictionary<string, bool>();
            // The completion flag is also kept in a separate id-to-bool cache, created on first
            // use.
            _sealCompletionCache[seal.id] = result.complete;
            return result;
        }

        /// <summary>
        /// Picks the lowest-percent milestone whose rounded-up target is still above done, or else
        /// the highest milestone marked as unlocked. With total 7, milestones 25/50/100 and done 2,
        /// the targets are 2, 4 and 7, so 50% with target 4 is returned as not unlocked.
        /// </summary>
        private (string label, int target, bool unlocked)? GetNextSealMilestone(CollectionDto seal, int done, int total)
        {
            if (seal?.milestones is not { Count: > 0 } || total <= 0) return null;
            var milestones = seal.milestones.OrderBy(m => m.percent).ToList();
            var pending = milestones.FirstOrDefault(m =>
                (int)Math.Ceiling(m.percent / 100.0 * total) > done);
            var nextMs = pending ?? milestones[^1];
            string label = string.IsNullOrWhiteSpace(nextMs.label)
                ? $"{nextMs.percent}%"
                : LocalizationUtils.GetSafe(nextMs.label);
            // If the label stays blank or comes back as its own key, it is shown as the
            // percentage.
            if (string.IsNullOrWhiteSpace(label) || label.Equals(nextMs.label, StringComparison.OrdinalIgnoreCase))
                label = $"{nextMs.percent}%";
            return (label, (int)Math.Ceiling(nextMs.percent / 100.0 * total), pending == null);
        }

        /// <summary>
        /// Holds an achievement definition with its resolved title and description.
        /// </summary>
        private sealed class AchMetadata
        {
            public AchievementDefDto definition;
            public string title;
            public string description;
        }

        /// <summary>
        /// Resolves and wraps a card's text once per seal and integer card width, so a resize
        /// re-wraps while plain repaints reuse the result.
        /// </summary>
        private SealCardTextData GetSealCardTextData(Context ctx, CollectionDto seal, double cardW)
        {
            string cacheKey = $"{seal.id}|{(int)cardW}";
            if (_sealCardTextCache.TryGetValue(cacheKey, out var cached))
                return cached;

            string title = LocalizationUtils.GetSafe(seal.title ?? seal.id);
            // If localization leaves the title blank or equal to the id, the title is built from
            // the id with the boss-name formatter.
            if (string.IsNullOrWhiteSpace(title) || title.Equals(seal.id, StringComparison.OrdinalIgnoreCase))
                title = PlayerProfileDrawing.FormatRawBossName(seal.id);

            string rewardTitle = null;
            if (!string.IsNullOrWhiteSpace(seal.titleReward))
            {
                rewardTitle = LocalizationUtils.GetSafe(seal.titleReward);
                // An unresolved reward key is shown as written.
                if (string.IsNullOrWhiteSpace(rewardTitle) || rewardTitle.Equals(seal.titleReward, StringComparison.OrdinalIgnoreCase))
                    rewardTitle = seal.titleReward;
            }

            // Wrapping is measured in the same 9.5 normal font used to draw descriptions. Save and
            // Restore keep the caller's font settings intact.
            ctx.Save();
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(9.5));
            double innerPad = GuiElement.scaled(12.0);
            string desc = LocalizationUtils.GetSafe(seal.description ?? "");
            var lines = string.IsNullOrWhiteSpace(desc)
                ? new List<string>()
                : PlayerProfileDrawing.WrapText(ctx, desc, cardW - innerPad * 2);
            ctx.Restore();

            var data = new SealCardTextData
            {
                title = title,
                rewardTitle = rewardTitle,
                descriptionLines = lines
            };
            _sealCardTextCache[cacheKey] = data;
            return data;
        }

        /// <summary>
        /// Cached text for one seal card: title, reward label (null if the seal has none) and
        /// description lines already wrapped for the width.
        /// </summary>
        private sealed class SealCardTextData
        {
            public string title;
            public string rewardTitle;
            public List<string> descriptionLines;
        }

        /// <summary>
        /// Draws the hover highlight over one visible seal card. It only draws when the seals tab
        /// (index 3) is in grid mode and the last hover key names this slot.
        /// </summary>
        private void DrawSealHoverOverlay(Context ctx, ElementBounds bounds, int slot)
        {
            // While the hover warmup is active, slot 0 passes the early checks but still returns
            // before drawing anything.
            bool warming = _warmingSealHover && slot == 0;
            if (!warming &&
                (curTab != 3 || _showingSealDetail || _lastHoverKey != $"tab:3:card:{slot}"))
                return;

            bool isComplete = false;
            if (!warming)
            {
                var seals = GetSealCollections();
                // A slot is a visible position, so it is turned into a seal index by adding the
                // scroll offset. Slots beyond the list draw nothing.
                int index = _sealScrollOffset + slot;
                if (index < 0 || index >= seals.Count) return;
                var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>();
                isComplete = GetSealProgress(seals[index], achSystem).complete;
            }

            if (warming || slot >= _cardBounds.Count) return;

            var (cardX, cardY, cardW, cardH) = _cardBounds[slot];
            // The card bounds are absolute, so they are shifted by the element's draw origin and
            // the context is translated to the card's corner.
            double x = cardX - bounds.drawX;
            double y = cardY - bounds.drawY;
            double cardRadius = GuiElement.scaled(4);
            ctx.Translate(x, y);
            double ox = 0, oy = 0;
            ArcanumGuiTheme.DrawGlow(ctx, ox, oy, cardW, cardH, cardRadius,
                GuiElement.scaled(6),
                isComplete
                    ? ArcanumGuiTheme.Accent.WithAlpha(0.28)
                    : ArcanumGuiTheme.BorderSilver.WithAlpha(0.08));
            ArcanumGuiTheme.FillRoundedRect(ctx, ox, oy, cardW, cardH, cardRadius,
                isComplete
                    ? new RGBA(0.18, 0.14, 0.07, 0.10)
                    : new RGBA(0.14, 0.13, 0.11, 0.10));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, ox + 0.5, oy + 0.5, cardW - 1, cardH - 1, cardRadius,
                isComplete
                    ? new RGBA(0.85, 0.88, 0.92, 0.7)
                    : ArcanumGuiTheme.BorderSilver.WithAlpha(0.45),
                GuiElement.scaled(1));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, ox + 0.5, oy + 0.5, cardW - 1, cardH - 1, cardRadius, 0.10);
        }

        /// <summary>
        /// Composes the seal detail view once in the background while the dialog is closed. A
        /// queued flag prevents duplicate tasks, and a warmed flag stops any further runs.
        /// </summary>
        private void QueueSealDetailWarmup()
        {
            if (_sealDetailWarmupQueued || _sealDetailWarmed) return;
            _sealDetailWarmupQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                _sealDetailWarmupQueued = false;
                // The task runs later on the main thread, so it checks again: it skips if the
                // dialog has opened, already warmed up, or has no composer.
                if (_sealDetailWarmed || IsOpened() || SingleComposer == null) return;

                var seals = GetSealCollections();
                // The first seal that has achievements is used, so the detail view has progress to
                // lay out. If there is none, the warmed flag stays false.
                var sealWithMilestones = seals.FirstOrDefault(s => s?.achievements?.Count > 0);
                if (sealWithMilestones == null) return;

                int previousTab = curTab;
                bool previousShowingSealDetail = _showingSealDetail;
                string previousSelectedSealId = _selectedSealId;

                // Switches briefly to the detail view of that seal and composes it.
                curTab = 3;
                _showingSealDetail = true;
                _selectedSealId = sealWithMilestones.id;
                SingleComposer.ReCompose();

                // The previous tab and selection are put back before the second ReCompose, so the
                // composed state matches what the player had.
                curTab = previousTab;
                _showingSealDetail = previousShowingSealDetail;
                _selectedSealId = previousSelectedSealId;
                SingleComposer.ReCompose();

                _sealDetailWarmed = true;
            }, "brinevan-seal-detail-warmup");
        }
        #endregion

        #region Settings
        /// <summary>
        /// Gold used for showcase highlights, in full and dimmed strengths.
        /// </summary>
        private static readonly RGBA ShowcaseGold = new RGBA(0.95, 0.82, 0.45, 1);
        private static readonly RGBA ShowcaseGoldDim = new RGBA(0.95, 0.82, 0.45, 0.30);

        /// <summary>
        /// Background tints for setting option buttons.
        /// </summary>
        private static readonly RGBA OptGreen = new RGBA(0.25, 0.48, 0.22, 0.85);
        private static readonly RGBA OptYellow = new RGBA(0.55, 0.42, 0.15, 0.85);
        private static readonly RGBA OptRed = new RGBA(0.55, 0.20, 0.15, 0.85);
        private static readonly RGBA OptNeutral = new RGBA(0.45, 0.36, 0.20, 0.85);

        /// <summary>
        /// One choosable value in a settings row: its text, whether it is active, its tint, and an
        /// action attached to it.
        /// </summary>
        private sealed class SettingOption
        {
            public string Text;
            public bool On;
            public RGBA Color;
            public Action Act;
        }

        /// <summary>
        /// A labeled settings line holding its options in display order.
        /// </summary>
        private sealed class SettingRow
        {
            public string Label;
            public List<SettingOption> Options = new List<SettingOption>();
        }

        /// <summary>
        /// The four settings pages, each with an id, the localization key of its tab label, and an
        /// icon name.
        /// </summary>
        private static readonly (string id, string tab, string icon)[] SettingsPages =
        {
            ("notify", "brinevan:settings-tab-notify", "bell"),
            ("music", "brinevan:settings-tab-music", "music"),
            ("interface", "brinevan:settings-tab-interface", "eye"),
            ("discord", "brinevan:settings-tab-discord", "people"),
        };
        #endregion

        #region Render callbacks
        /// <summary>
        /// These adapters fit the custom-draw callback signature and forward the context and bounds
        /// to the internal drawing methods, ignoring the surface.
        /// </summary>
        private void OnCloseRequested() => TryClose();
        private void OnDrawHeader(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawHeader(ctx, bounds);
        private void OnDrawSidebar(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawSidebar(ctx, bounds);
        private void OnDrawNotifyGear(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawNotifyGear(ctx, bounds);
        private void OnDrawContent(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawContentLocal(ctx, bounds);
        private void OnDrawCustomTabTooltip(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawCustomTabTooltip(ctx, bounds);
        /// <summary>
        /// One callback per seal hover slot (0–2), since a callback cannot take the slot as an
        /// argument.
        /// </summary>
        private void OnDrawSealHover0(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawSealHoverOverlay(ctx, bounds, 0);
        private void OnDrawSealHover1(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawSealHoverOverlay(ctx, bounds, 1);
        private void OnDrawSealHover2(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawSealHoverOverlay(ctx, bounds, 2);
        /// <summary>
        /// Overview hover callbacks cover slots 0–5 in the same way.
        /// </summary>
        private void OnDrawOverviewHover0(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 0);
        private void OnDrawOverviewHover1(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 1);
        private void OnDrawOverviewHover2(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 2);
        private void OnDrawOverviewHover3(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 3);
        private void OnDrawOverviewHover4(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 4);
        private void OnDrawOverviewHover5(Context ctx, ImageSurface surface, ElementBounds bounds) => DrawOverviewHoverOverlay(ctx, bounds, 5);
        #endregion
    }
}
