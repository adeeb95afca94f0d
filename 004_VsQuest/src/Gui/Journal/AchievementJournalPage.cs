/*
 * Builds the achievements journal view. It reads the achievement catalog, unlock flags, progress
 * counters and tiers from the client side of AchievementSystem. RefreshData caches every
 * definition, sorted unlocked-first and then by sortOrder, along with the sorted category names.
 * ComposeAchievementsView calls RefreshData and then adds category tabs, a progress summary and
 * one page of entries for the selected category to a GuiComposer. It returns the height it used.
 * The selected category and the scroll offset persist between composes and are changed by the
 * button callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.Gui.Controls;
using Cairo;
using VsQuest.Achievements;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.Journal
{
    /// <summary>
    /// Client-side journal page showing achievements grouped by category with progress bars.
    /// </summary>
    public class AchievementJournalPage : IJournalPage
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Null when no AchievementSystem is found. RefreshData then does nothing, the summary line
        /// is skipped, and every entry reads as locked with zero progress.
        /// </summary>
        private readonly AchievementSystem? achievementSystem;
        /// <summary>
        /// Keeps its value across refreshes. It is set only on the first refresh that finds
        /// categories, or when a tab is clicked.
        /// </summary>
        private string? selectedCategory;
        /// <summary>
        /// Index into the filtered list of the first entry shown. Tab clicks reset it to 0, and the
        /// scroll buttons move it by EntriesPerPage.
        /// </summary>
        private int scrollOffset = 0;
        private const double EntryHeight = 55;
        /// <summary>
        /// Stored as a double but cast to int wherever it is used as a count or a step.
        /// </summary>
        private const double EntriesPerPage = 8;
        private const double ProgressBarHeight = 6;

        public bool Visible => true;
        public string PageCode => "achievements";
        public string CategoryCode => "achievements";

        // Cached lists rebuilt when data changes
        private readonly List<AchievementDefDto> sortedAchievements = new();
        private readonly List<string> categories = new();

        /// <summary>
        /// Resolves the achievement system once and fills the caches immediately, so the search
        /// weight works before the first compose.
        /// </summary>
        public AchievementJournalPage(ICoreClientAPI capi)
        {
            this.capi = capi;
            this.achievementSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            RefreshData();
        }

        /// <summary>
        /// Rebuilds both caches from scratch on each call, so the lists always reflect the current
        /// client catalog and unlock state.
        /// </summary>
        public void RefreshData()
        {
            if (achievementSystem is null) return;

            sortedAchievements.Clear();
            categories.Clear();

            foreach (var def in achievementSystem.ClientCatalog.Values)
            {
                sortedAchievements.Add(def);
                // A null category maps to "uncategorized". The filter in ComposeAchievementsView
                // uses the same fallback, so these entries still appear under that tab.
                var cat = def.category ?? "uncategorized";
                // Contains is a linear scan, which keeps each category name once in first-seen
                // order before the sort.
                if (!categories.Contains(cat)) categories.Add(cat);
            }

            categories.Sort();

            // Defaults to the first category in sorted order, for example "combat" before
            // "exploration".
            if (selectedCategory is null && categories.Count > 0)
                selectedCategory = categories[0];

            // Sort: unlocked first, then by sortOrder
            var unlocked = achievementSystem.ClientUnlocked;
            // An id missing from ClientUnlocked counts as locked. List.Sort is not stable, so
            // achievements tied on both unlock state and sortOrder may come out in any order.
            sortedAchievements.Sort((a, b) =>
            {
                var aU = unlocked.TryGetValue(a.id, out var au) && au;
                var bU = unlocked.TryGetValue(b.id, out var bu) && bu;
                if (aU != bU) return aU ? -1 : 1;
                return a.sortOrder.CompareTo(b.sortOrder);
            });
        }

        // ---------- IJournalPage interface ----------

        public float GetTextMatchWeight(string searchText)
        {
            // An empty or whitespace search matches the page fully. Otherwise the whole page
            // matches if any cached title, localized the same way as in the entry view, contains
            // the text ignoring case.
            if (string.IsNullOrWhiteSpace(searchText)) return 1f;
            foreach (var def in sortedAchievements)
            {
                var title = Lang.Get(def.title ?? def.id);
                if (title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                    return 1f;
            }
            return 0f;
        }

        public void RenderListEntryTo(ICoreClientAPI capi, float dt, double x, double y, double cellWidth, double cellHeight)
        {
            // Achievements don't need custom entry rendering — they're rendered in the grouped view.
        }

        public void Dispose()
        {
            // Nothing to dispose.
        }

        /// <summary>
        /// Places every element at absolute positions taken from bounds.fixedX and bounds.fixedY.
        /// The return value is the total height consumed, including the bottom padding. When
        /// openDetail is null, clicking an entry does nothing.
        /// </summary>
        public double ComposeAchievementsView(GuiComposer composer, ElementBounds bounds, Action<string>? openDetail)
        {
            // Refreshing here makes each compose show the latest unlock and progress data.
            RefreshData();

            double curY = bounds.fixedY + 5;
            double curX = bounds.fixedX + 5;
            double contentWidth = bounds.fixedWidth - 10;

            // ---------- Category tabs ----------

            double tabX = curX;
            double tabY = curY;
            // Tabs share the width evenly but are capped at 120. For example, a content width of
            // 490 with 3 categories gives 490/3−4≈159, which is capped to 120. With 6 categories
            // each tab is about 77.7 wide. Math.Max avoids dividing by zero when there are no
            // categories.
            double tabWidth = Math.Min(120, contentWidth / Math.Max(1, categories.Count) - 4);

            foreach (var cat in categories)
            {
                var isSelected = cat == selectedCategory;
                var localBounds = ElementBounds.Fixed(tabX, tabY, tabWidth, 24);
                // The selected tab gets a different background color from the others.
                var bgColor = isSelected ? unchecked((int)0xFF4A4A7Au) : unchecked((int)0xFF2A2A4Eu);

                composer.AddInteractiveElement(
                    new ArcanumButton(capi, localBounds, () =>
                    {
                        // The foreach variable is fresh for each iteration, so each tab's callback
                        // captures its own category.
                        selectedCategory = cat;
                        scrollOffset = 0;
                        MarkDirty();
                    }, Lang.Get("brinevan:achievement:cat_" + cat.ToLowerInvariant(), cat), CairoFont.WhiteSmallishText(), bgColor), null);

                tabX += tabWidth + 4;
            }

            curY += 30;

            // ---------- Progress summary ----------

            if (achievementSystem is not null)
            {
                // These counts cover all categories, not just the selected tab.
                var totalCount = sortedAchievements.Count;
                var unlockedCount = sortedAchievements.Count(a =>
                    achievementSystem.ClientUnlocked.TryGetValue(a.id, out var u) && u);

                composer.AddStaticText(
                    Lang.Get("brinevan:achievement:progress", unlockedCount, totalCount),
                    CairoFont.WhiteSmallishText().WithColor(ColorUtil.Hex2Doubles("#AAAAAA")),
                    ElementBounds.Fixed(curX, curY, contentWidth, 18));

                curY += 22;
            }

            // ---------- Achievement entries for selected category ----------

            var filtered = sortedAchievements
                .Where(a => (a.category ?? "uncategorized") == selectedCategory || selectedCategory == null)
                .ToList();

            // Shows at most EntriesPerPage entries starting at the offset. For example, offset 8
            // with 13 filtered entries gives end 13, so the last 5 are shown.
            int offset = scrollOffset;
            int end = Math.Min(offset + (int)EntriesPerPage, filtered.Count);

            for (int i = offset; i < end; i++)
            {
                var def = filtered[i];
                // Null-propagation makes a missing system or a missing id count as locked.
                var isUnlocked = (achievementSystem?.ClientUnlocked.TryGetValue(def.id, out var u) ?? false) && u;
                // Progress defaults to 0 when there is no system or no entry for this id.
                var progress = achievementSystem?.ClientProgress.TryGetValue(def.id, out var p) == true ? p : 0;
                // A secret achievement is hidden only while locked. Once it is unlocked it renders
                // like any other.
                var isSecret = def.secret && !isUnlocked;

                // Each entry is 53 tall and the next starts 57 lower, leaving a 4 px gap. The
                // button has an empty label and serves as the clickable background of the entry.
                var localBounds = ElementBounds.Fixed(curX, curY, contentWidth, EntryHeight - 2);
                var bgColor = isUnlocked ? unchecked((int)0xFF2A4A2Au) : isSecret ? unchecked((int)0xFF2A2A2Au) : unchecked((int)0xFF222233u);

                composer.AddInteractiveElement(
                    new ArcanumButton(capi, localBounds, () =>
                    {
                        openDetail?.Invoke(def.id);
                    }, "", CairoFont.WhiteSmallishText(), bgColor), null);

                var textX = curX + 5;
                var textW = contentWidth - 10;

                if (isSecret)
                {
                    // Hidden achievement
                    composer.AddStaticText(
                        Lang.Get("brinevan:achievement:hidden"),
                        CairoFont.WhiteSmallishText().WithColor(ColorUtil.Hex2Doubles("#888888")),
                        ElementBounds.Fixed(textX, curY + 5, textW, 22));
                }
                else
                {
                    var title = Lang.Get(def.title ?? def.id);
                    var threshold = def.threshold;
                    var hasNextTier = false;

                    // Tiered achievements use the current tier's label and the next tier's threshold
                    if (def.hasTiers && def.tierDefs != null && def.tierDefs.Count > 0)
                    {
                        // The value -1 means no tier is recorded yet. The label is then left as
                        // the base title and the bar targets the first tier.
                        var currentTier = -1;
                        if (achievementSystem?.ClientTier.TryGetValue(def.id, out var tier) == true)
                            currentTier = tier;

                        var lastTier = def.tierDefs.Count - 1;
                        if (currentTier >= 0 && currentTier <= lastTier)
                        {
                            var label = def.tierDefs[currentTier].label;
                            if (!string.IsNullOrWhiteSpace(label))
                                title = Lang.Get(label);
                        }

                        // For example, with 3 tiers and current tier 0, the threshold becomes
                        // tierDefs[1].threshold. With no tier recorded (-1), it becomes
                        // tierDefs[0].threshold. At the last tier hasNextTier stays false and no
                        // tier bar is drawn.
                        if (currentTier < lastTier)
                        {
                            threshold = def.tierDefs[currentTier + 1].threshold;
                            hasNextTier = true;
                        }
                    }

                    // Title
                    composer.AddStaticText(
                        (isUnlocked ? "• " : "  ") + title,
                        CairoFont.WhiteSmallishText().WithWeight(FontWeight.Bold).WithColor(ColorUtil.Hex2Doubles(isUnlocked ? "#88FF88" : "#CCCCCC")),
                        ElementBounds.Fixed(textX, curY + 2, textW, 22));

                    // Description
                    composer.AddStaticText(
                        Lang.Get(def.description ?? ""),
                        CairoFont.WhiteSmallishText()
                            .WithColor(ColorUtil.Hex2Doubles("#999999"))
                            .WithFontSize(12),
                        ElementBounds.Fixed(textX, curY + 24, textW, 18));

                    // Progress bar for threshold-type achievements
                    if (threshold > 0 && !isUnlocked && !def.hideProgress)
                    {
                        // With EntryHeight 55 the bar starts at curY+45 and its count label at
                        // curY+31.
                        var barY = curY + EntryHeight - ProgressBarHeight - 4;
                        var barW = textW;
                        // The fraction is capped at 1. For example, progress 3 of threshold 10
                        // gives 0.3, so the fill covers 30% of the inner width (barW−2).
                        var fraction = Math.Min(1.0, (double)progress / threshold);

                        // Text label above bar
                        composer.AddStaticText(
                            $"{progress} / {threshold}",
                            CairoFont.WhiteSmallishText()
                                .WithColor(ColorUtil.Hex2Doubles("#88AAFF"))
                                .WithFontSize(10),
                            ElementBounds.Fixed(textX + textW - 80, barY - 14, 80, 14));

                        // Bar background (inset)
                        var barBounds = ElementBounds.Fixed(textX, barY, barW, ProgressBarHeight);
                        composer.AddInset(barBounds, 1, 0.85f);

                        // Bar fill
                        if (fraction > 0.01)
                        {
                            var fillBounds = ElementBounds.Fixed(textX + 1, barY + 1, (barW - 2) * fraction, ProgressBarHeight - 2);
                            composer.AddStaticCustomDraw(fillBounds, (ctx, surface, currentBounds) =>
                            {
                                // The fill is drawn in the same color as the count label.
                                var fillColor = ColorUtil.Hex2Doubles("#88AAFF");
                                ctx.SetSourceRGBA(fillColor[0], fillColor[1], fillColor[2], fillColor[3]);
                                ctx.Rectangle(currentBounds.drawX, currentBounds.drawY, currentBounds.OuterWidth, currentBounds.OuterHeight);
                                ctx.Fill();
                            });
                        }
                    }

                    // Progress bar for tiered achievements showing next tier
                    else if (hasNextTier && isUnlocked)
                    {
                        var barY = curY + EntryHeight - ProgressBarHeight - 4;
                        var barW = textW;
                        var fraction = Math.Min(1.0, (double)progress / threshold);

                        composer.AddStaticText(
                            $"{progress} / {threshold}",
                            CairoFont.WhiteSmallishText()
                                .WithColor(ColorUtil.Hex2Doubles("#88AAFF"))
                                .WithFontSize(10),
                            ElementBounds.Fixed(textX + textW - 80, barY - 14, 80, 14));

                        var barBounds = ElementBounds.Fixed(textX, barY, barW, ProgressBarHeight);
                        composer.AddInset(barBounds, 1, 0.85f);

                        if (fraction > 0.01)
                        {
                            var fillBounds = ElementBounds.Fixed(textX + 1, barY + 1, (barW - 2) * fraction, ProgressBarHeight - 2);
                            composer.AddDynamicText("", CairoFont.WhiteSmallishText(), fillBounds);
                        }
                    }

                    // Requires progress for prerequisite-based achievements
                    else if (def.showRequiresProgress && !isUnlocked && def.requires is { Count: > 0 })
                    {
                        // A prerequisite id with no unlock entry counts as not met. For example, 2
                        // of 4 met gives a half-filled bar labeled "2 / 4".
                        var unlockedPrereqs = 0;
                        foreach (var reqId in def.requires)
                        {
                            if (achievementSystem?.ClientUnlocked.TryGetValue(reqId, out var isReqUnlocked) == true && isReqUnlocked)
                                unlockedPrereqs++;
                        }

                        var barY = curY + EntryHeight - ProgressBarHeight - 4;
                        var barW = textW;
                        var fraction = Math.Min(1.0, (double)unlockedPrereqs / def.requires.Count);

                        composer.AddStaticText(
                            $"{unlockedPrereqs} / {def.requires.Count}",
                            CairoFont.WhiteSmallishText()
                                .WithColor(ColorUtil.Hex2Doubles("#88AAFF"))
                                .WithFontSize(10),
                            ElementBounds.Fixed(textX + textW - 80, barY - 14, 80, 14));

                        var barBounds = ElementBounds.Fixed(textX, barY, barW, ProgressBarHeight);
                        composer.AddInset(barBounds, 1, 0.85f);

                        if (fraction > 0.01)
                        {
                            var fillBounds = ElementBounds.Fixed(textX + 1, barY + 1, (barW - 2) * fraction, ProgressBarHeight - 2);
                            composer.AddDynamicText("", CairoFont.WhiteSmallishText(), fillBounds);
                        }
                    }
                }

                // Advances by the full entry height plus the 2 px spacing, matching the gap left
                // by the shorter button.
                curY += EntryHeight + 2;
            }

            // Scroll controls if needed
            if (filtered.Count > EntriesPerPage)
            {
                var navY = curY + 5;
                if (scrollOffset > 0)
                {
                    var upBounds = ElementBounds.Fixed(curX, navY, 100, 24);
                    composer.AddInteractiveElement(
                        new ArcanumButton(capi, upBounds, () =>
                        {
                            // Steps back one page and never goes below 0. For example, 8 becomes
                            // 0.
                            scrollOffset = Math.Max(0, scrollOffset - (int)EntriesPerPage);
                            MarkDirty();
                        }, "↑ " + Lang.Get("brinevan:achievement:prev"), CairoFont.WhiteSmallishText(), unchecked((int)0xFF333355u)), null);
                }

                // The next button appears only while entries remain past the current page. For
                // example, offset 8 with 13 entries hides it.
                if (scrollOffset + (int)EntriesPerPage < filtered.Count)
                {
                    var downBounds = ElementBounds.Fixed(curX + contentWidth - 100, navY, 100, 24);
                    composer.AddInteractiveElement(
                        new ArcanumButton(capi, downBounds, () =>
                        {
                            // Steps forward one page, clamped to the last index. For example,
                            // offset 0 with 13 entries moves to 8.
                            scrollOffset = Math.Min(filtered.Count - 1, scrollOffset + (int)EntriesPerPage);
                            MarkDirty();
                        }, Lang.Get("brinevan:achievement:next") + " ↓", CairoFont.WhiteSmallishText(), unchecked((int)0xFF333355u)), null);
                }

                curY += 34;
            }

            curY += 10;
            // Returns the height consumed, measured from the top of the supplied bounds.
            return curY - bounds.fixedY;
        }

        private void MarkDirty()
        {
        }
    }
}
