/*
 * Draws three views of the profile dialog straight onto a Cairo context and records where the
 * clickable parts landed, in fields that the click handling reads back. Stat cards go into
 * _cardBounds in absolute coordinates. Showcase slots are stored relative to contentDrawX/Y, and
 * achievement filter pills relative to the tab's origin. Claim buttons are stored with the index
 * of their list entry. Achievement rows come from a cached projection that is rebuilt only when
 * marked dirty, and both lists clamp their scroll offsets on every draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using VsQuest.Achievements;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>
    /// The overview tab (stat cards, showcase and event feed), the achievements tab (filtered
    /// list with showcase pins and reward claims) and the seal detail view.
    /// </summary>
    public partial class PlayerProfileGui
    {
        // === OVERVIEW ===
        private void DrawOverviewTab(Context ctx, double x, double y, double w, double h)
        {
            double pad = GuiElement.scaled(ContentPad);
            double gap = GuiElement.scaled(8);
            var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);

            // Stat cards: three a row; a card with a target tab opens it when clicked.
            var cards = BuildOverviewCards();
            int cols = 3;
            // Tile width splits the inner width into three columns with two gaps between them. For
            // w = 700, pad 10 and gap 8, it is (700 - 20 - 16) / 3 ≈ 221.3.
            double tileW = (w - pad * 2 - gap * (cols - 1)) / cols;
            double tileH = GuiElement.scaled(46);
            double top = y + pad;
            for (int i = 0; i < cards.Count; i++)
            {
                var card = cards[i];
                double tx = x + pad + (i % cols) * (tileW + gap);
                // i % cols picks the column and i / cols the row, so card 4 sits in column 1 of
                // row 1.
                double ty = top + (i / cols) * (tileH + gap);
                int iconIndex = card.IconIndex;
                var customIcon = card.CustomDrawIcon;
                // The lambda captures this iteration's iconIndex and customIcon copies, so every
                // card draws its own icon. A custom delegate takes precedence, and a negative
                // index draws no icon.
                Action<Context, double, double, double, RGBA> icon = (c, cx, cy, s, col) =>
                {
                    if (customIcon != null)
                    {
                        // DynamicInvoke calls the delegate whatever its exact delegate type. A
                        // failure is logged, and the tile is still drawn without that icon.
                        try { customIcon.DynamicInvoke(c, cx, cy, s, col); }
                        catch (Exception ex) { QuestLog.Warning("system/errors", "[PlayerProfileGui.Overview] widget icon failed: {0}", ex); }
                    }
                    else if (iconIndex >= 0) DrawOverviewIconCached(c, iconIndex, cx, cy, s * 2, col);
                };
                // A null value or label is drawn as an empty string.
                DrawStatTile(ctx, tx, ty, tileW, tileH, icon, card.Value ?? "", card.Label ?? "", card.Color, card.SubValue);
                // Bounds and target tab are added in the same order, so index i in both lists
                // belongs to the same card.
                _cardBounds.Add((tx, ty, tileW, tileH));
                _overviewCardTabs.Add(card.TargetTab);
            }
            // Integer ceiling: 7 cards give (7 + 2) / 3 = 3 rows. The showcase then starts below
            // them plus one extra gap.
            int rows = (cards.Count + cols - 1) / cols;
            double sectionY = top + rows * (tileH + gap) + gap;

            // Showcase: three pinned achievements.
            DrawOverviewSectionHeader(ctx, x + pad, sectionY, w - pad * 2,
                LF("brinevan:profile-overview-showcase", "Showcase"), default);
            double slotY = sectionY + GuiElement.scaled(16);
            double slotW = (w - pad * 2 - gap * 2) / 3;
            double slotH = GuiElement.scaled(58);
            // Three slots are always drawn; when the showcase has fewer than three entries, the
            // remaining slots receive null.
            var showcase = GetDisplayShowcase(achSystem);
            for (int slot = 0; slot < 3; slot++)
            {
                double sx = x + pad + slot * (slotW + gap);
                DrawShowcaseSlot(ctx, achSystem, slot < showcase.Count ? showcase[slot] : null, sx, slotY, slotW, slotH);
                // Stored relative to contentDrawX/Y, unlike _cardBounds, which keeps absolute
                // positions.
                _showcaseSlotBounds[slot, 0] = sx - contentDrawX;
                _showcaseSlotBounds[slot, 1] = slotY - contentDrawY;
                _showcaseSlotBounds[slot, 2] = slotW;
                _showcaseSlotBounds[slot, 3] = slotH;
            }

            // Recent events fill the rest.
            double feedY = slotY + slotH + gap * 2;
            // The feed's height is whatever remains between feedY and the bottom padding.
            DrawEventFeed(ctx, achSystem, x + pad, feedY, w - pad * 2, y + h - pad - feedY);
        }

        // === ACHIEVEMENTS ===
        private void DrawAchievementsTab(Context ctx, double x, double y, double w, double h)
        {
            double pad = GuiElement.scaled(ContentPad);
            var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            // The empty message shows when no achievement system is found, or when the catalog is
            // empty while viewing one's own profile. Another player's profile is drawn even with
            // an empty local catalog.
            if (achSystem == null || (achSystem.ClientCatalog.Count == 0 && !IsViewingOtherProfile))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(13));
                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 1);
                ctx.MoveTo(x + pad, y + pad + GuiElement.scaled(14));
                ctx.ShowText(LF("brinevan:profile-achievements-none", "No achievements yet"));
                return;
            }
            EnsureAchievementMetadata(achSystem);
            // The filtered list is recomputed only when flagged dirty or not yet built; otherwise
            // every frame reuses the cached list.
            if (_achProjectionDirty || _cachedAchDisplay == null) RebuildAchievementProjection(achSystem);

            // Filter pills: all, completed, incomplete, outside seals (the filter enum's order).
            string[] filterKeys = { "brinevan:profile-achievements-filter-all", "brinevan:profile-achievements-filter-completed",
                "brinevan:profile-achievements-filter-incomplete", "brinevan:profile-achievements-filter-outsideseals" };
            double pillH = GuiElement.scaled(22), pillY = y + pad, px = x + pad;
            for (int fi = 0; fi < filterKeys.Length; fi++)
            {
                string label = L(filterKeys[fi]);
                // The font size is set before measuring, so each pill is its label's width at that
                // size plus 20 scaled.
                ctx.SetFontSize(GuiElement.scaled(11));
                double pillW = GetTextWidth(ctx, label) + GuiElement.scaled(20);
                // A pill is selected when its index equals the filter enum's integer value, so
                // filterKeys must follow the enum's order.
                bool sel = (int)_achievementFilterMode == fi;
                PlayerProfileDrawing.DrawPillButton(ctx, px, pillY, pillW, pillH, label, IsHovering(px, pillY, pillW, pillH), IsPressed(px, pillY, pillW, pillH),
                    sel ? ArcanumGuiTheme.Accent.WithAlpha(0.35) : new RGBA(0.18, 0.16, 0.14, 0.45));
                // Pill bounds are stored relative to the tab's x and y.
                _achievementFilterButtonBounds[fi, 0] = px - x;
                _achievementFilterButtonBounds[fi, 1] = pillY - y;
                _achievementFilterButtonBounds[fi, 2] = pillW;
                _achievementFilterButtonBounds[fi, 3] = pillH;
                px += pillW + GuiElement.scaled(6);
            }

            double listY = pillY + pillH + GuiElement.scaled(8);
            double listH = y + h - pad - listY;
            var list = _cachedAchDisplay;
            // For example, 20 entries with AchEntryH 60 give totalH 1200. With listH 300, the
            // offset is clamped to 0..900 and truncated to an int.
            double totalH = list.Count * AchEntryH;
            double maxScroll = Math.Max(0, totalH - listH);
            _achScrollOffset = (int)Math.Max(0, Math.Min(_achScrollOffset, maxScroll));

            // Save and Clip keep the rows inside the list area until Restore below.
            ctx.Save();
            ctx.Rectangle(x + pad, listY, w - pad * 2, listH);
            ctx.Clip();
            double rowW = w - pad * 2 - GuiElement.scaled(10);
            // Drawing starts one row above the scrolled position; the click handler maps card i to
            // entry visibleStart + i the same way.
            int visibleStart = (int)Math.Max(0, Math.Floor(_achScrollOffset / AchEntryH) - 1);
            // With offset 250 and AchEntryH 60, visibleStart is floor(4.17) - 1 = 3, so drawing
            // begins at entry 3 although entry 4 is the first one in view. The loop stops at the
            // first row that starts below the list area.
            for (int i = visibleStart; i < list.Count; i++)
            {
                double rowY = listY + i * AchEntryH - _achScrollOffset;
                if (rowY > listY + listH) break;
                var e = list[i];
                // Each card is 6 scaled pixels shorter than its slot, which leaves the gap between
                // cards.
                double rowH = AchEntryH - GuiElement.scaled(6);
                var rarity = PlayerProfileDrawing.GetRarityColor(e.rarity);
                bool hov = IsHovering(x + pad, rowY, rowW, rowH);
                PlayerProfileDrawing.DrawCardBackground(ctx, x + pad, rowY, rowW, rowH, GuiElement.scaled(4),
                    e.isUnlocked ? new RGBA(0.18, 0.15, 0.10, 0.55) : new RGBA(0.12, 0.11, 0.09, 0.45),
                    (e.isUnlocked ? rarity : ArcanumGuiTheme.BorderSilver).WithAlpha(hov ? 0.5 : 0.25), hov, false);
                // Every drawn row is recorded, including rows only partly visible inside the clip.
                _cardBounds.Add((x + pad, rowY, rowW, rowH));

                // The medallion radius is 0.32 of the row height. Text starts 20 scaled pixels
                // plus one diameter in and leaves 40 at the right for the pin.
                double medR = rowH * 0.32;
                DrawAchievementMedallion(ctx, x + pad + GuiElement.scaled(10) + medR, rowY + rowH / 2, medR, e, rarity);

                double textX = x + pad + GuiElement.scaled(20) + medR * 2;
                double textW = rowW - (textX - x - pad) - GuiElement.scaled(40);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(12.5));
                ctx.SetSourceRGBA(0.95, 0.92, 0.88, e.isUnlocked ? 1 : 0.7);
                ctx.MoveTo(textX, rowY + GuiElement.scaled(20));
                // Secret entries show the secret label and no description; a null title falls back
                // to the id.
                ctx.ShowText(TruncateText(ctx, e.isSecret ? L("brinevan:profile-achievements-secret") : e.title ?? e.id, textW));
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(10.5));
                ctx.SetSourceRGBA(0.70, 0.66, 0.60, 0.9);
                ctx.MoveTo(textX, rowY + GuiElement.scaled(36));
                ctx.ShowText(TruncateText(ctx, e.isSecret ? "" : e.description ?? "", textW));
                // threshold > 0 guards the division below. Progress 3 of 10 fills 0.3 of the bar,
                // and any positive fraction fills at least barH, so the rounded end stays visible.
                if (e.hasProgress && e.threshold > 0)
                {
                    double barY = rowY + rowH - GuiElement.scaled(12), barW = textW * 0.6, barH = GuiElement.scaled(4);
                    ArcanumGuiTheme.FillRoundedRect(ctx, textX, barY, barW, barH, barH / 2, new RGBA(0, 0, 0, 0.35));
                    double frac = Math.Min(1, Math.Max(0, e.progress / (double)e.threshold));
                    if (frac > 0) ArcanumGuiTheme.FillRoundedRect(ctx, textX, barY, Math.Max(barH, barW * frac), barH, barH / 2, rarity.WithAlpha(0.85));
                    ctx.MoveTo(textX + barW + GuiElement.scaled(6), barY + barH);
                    ctx.ShowText($"{e.progress}/{e.threshold}");
                }

                // Showcase pin at the right end (the click handler tests the same spot).
                if (e.isUnlocked)
                {
                    double pinX = x + pad + rowW - GuiElement.scaled(24), pinY = rowY + rowH / 2;
                    var pinColor = e.isShowcased ? new RGBA(0.95, 0.82, 0.45, 1) : new RGBA(0.95, 0.82, 0.45, 0.3);
                    ArcanumGuiTheme.StrokeCircle(ctx, pinX, pinY, GuiElement.scaled(7), pinColor, GuiElement.scaled(1.2));
                    if (e.isShowcased) ArcanumGuiTheme.FillCircle(ctx, pinX, pinY, GuiElement.scaled(4), pinColor);
                    // The claim button appears only on one's own profile with unclaimed rewards.
                    // It is stored with i, so a click maps to this row's entry.
                    if (e.hasRewards && !e.rewardsClaimed && !IsViewingOtherProfile)
                    {
                        double bw = GuiElement.scaled(54), bh = GuiElement.scaled(18);
                        double bx = pinX - GuiElement.scaled(14) - bw, by = pinY - bh / 2;
                        PlayerProfileDrawing.DrawPillButton(ctx, bx, by, bw, bh, L("brinevan:profile-achievements-claim"),
                            IsHovering(bx, by, bw, bh), IsPressed(bx, by, bw, bh), ArcanumGuiTheme.StatusComplete.WithAlpha(0.45));
                        _claimBtnBounds.Add((bx, by, bw, bh, i));
                    }
                }
            }
            ctx.Restore();
            // The scrollbar receives the pixel offset, the total and visible heights, and
            // AchEntryH as its step.
            DrawScrollbar(ctx, x + w - pad - GuiElement.scaled(6), listY, GuiElement.scaled(5), listH, _achScrollOffset, totalH, listH, false, AchEntryH, "ach");
        }

        // === SEAL DETAIL ===
        private void DrawSealDetail(Context ctx, double x, double y, double w, double h, CollectionDto seal)
        {
            double pad = GuiElement.scaled(ContentPad);
            // Reset on every draw, so the equip click finds no button unless this draw placed one.
            _sealEquipBtnW = 0;
            _sealEquipTitleId = null;

            // Back link in the top left corner (the click handler tests the same corner).
            PlayerProfileDrawing.DrawPillButton(ctx, x + GuiElement.scaled(4), y + GuiElement.scaled(4), GuiElement.scaled(70), GuiElement.scaled(22),
                "< " + L("brinevan:profile-seals-back"), IsHovering(x, y, GuiElement.scaled(80), GuiElement.scaled(30)), false, new RGBA(0.18, 0.16, 0.14, 0.45));
            // Without a seal only the back link is drawn. Its hover box, 80 by 30 from the corner,
            // is larger than the 70 by 22 pill.
            if (seal == null) return;

            var achSystem = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            var (done, total, complete) = GetSealProgress(seal, achSystem);
            double top = y + GuiElement.scaled(36);
            // The icon uses sealIcon, else icon, and is drawn in the bright accent once the seal
            // is complete.
            DrawSealIconCached(ctx, seal.id, seal.sealIcon ?? seal.icon, x + pad + GuiElement.scaled(22), top + GuiElement.scaled(22), GuiElement.scaled(20),
                complete ? ArcanumGuiTheme.AccentBright : ArcanumGuiTheme.BorderSilver);
            double textX = x + pad + GuiElement.scaled(54);
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(15));
            ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
            ctx.MoveTo(textX, top + GuiElement.scaled(16));
            ctx.ShowText(TruncateText(ctx, LocalizationUtils.GetSafe(seal.title ?? seal.id), w - (textX - x) - pad));
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.70, 0.66, 0.60, 0.9);
            ctx.MoveTo(textX, top + GuiElement.scaled(34));
            ctx.ShowText($"{done}/{total}");

            // Title reward: an equip / unequip button once the title is unlocked.
            var titleEntry = string.IsNullOrWhiteSpace(seal.titleReward) ? null : _serverPacket?.Titles?.FirstOrDefault(t => t.Id == seal.titleReward);
            // The button requires a titleReward found among the server packet's titles, already
            // unlocked, on one's own profile. Its rectangle and title id are kept for the click
            // handler.
            if (titleEntry != null && titleEntry.Unlocked && !IsViewingOtherProfile)
            {
                _sealEquipBtnW = GuiElement.scaled(90);
                _sealEquipBtnH = GuiElement.scaled(22);
                _sealEquipBtnX = x + w - pad - _sealEquipBtnW;
                _sealEquipBtnY = top + GuiElement.scaled(4);
                _sealEquipTitleId = titleEntry.Id;
                PlayerProfileDrawing.DrawPillButton(ctx, _sealEquipBtnX, _sealEquipBtnY, _sealEquipBtnW, _sealEquipBtnH,
                    L(titleEntry.Equipped ? "brinevan:profile-seals-unequip" : "brinevan:profile-seals-equip"),
                    IsHovering(_sealEquipBtnX, _sealEquipBtnY, _sealEquipBtnW, _sealEquipBtnH), false, ArcanumGuiTheme.Accent.WithAlpha(0.35));
            }

            // The seal's achievements, one row each, scrolled by whole rows.
            EnsureAchievementMetadata(achSystem);
            var unlocked = GetDisplayUnlocked(achSystem);
            var ids = seal.achievements ?? new List<string>();
            double listY = top + GuiElement.scaled(56);
            double rowH = GuiElement.scaled(26);
            double listH = y + h - pad - listY;
            int visibleRows = Math.Max(1, (int)(listH / rowH));
            // The offset counts rows. With 12 ids, listH 130 and rowH 26, there are 5 visible rows
            // and the offset is clamped to 0..7; at least one row is always visible.
            _sealDetailScrollOffset = Math.Max(0, Math.Min(_sealDetailScrollOffset, Math.Max(0, ids.Count - visibleRows)));
            for (int i = _sealDetailScrollOffset; i < ids.Count && i < _sealDetailScrollOffset + visibleRows; i++)
            {
                double ry = listY + (i - _sealDetailScrollOffset) * rowH;
                // An id missing from the unlocked map counts as not done.
                bool isDone = unlocked.TryGetValue(ids[i], out var u) && u;
                // The title comes from the metadata when an entry exists, otherwise the raw id is
                // shown.
                string title = _achievementMetadataById != null && _achievementMetadataById.TryGetValue(ids[i], out var md) ? md.title : ids[i];
                ArcanumGuiTheme.FillCircle(ctx, x + pad + GuiElement.scaled(8), ry + rowH / 2, GuiElement.scaled(4),
                    isDone ? ArcanumGuiTheme.StatusComplete : ArcanumGuiTheme.StatusLocked);
                ctx.SetSourceRGBA(0.92, 0.88, 0.82, isDone ? 1 : 0.6);
                ctx.MoveTo(x + pad + GuiElement.scaled(20), ry + rowH / 2 + GuiElement.scaled(4));
                ctx.ShowText(TruncateText(ctx, title, w - pad * 2 - GuiElement.scaled(30)));
            }
            // The row offset and count are converted to pixels for the shared scrollbar, with rowH
            // as its step.
            DrawScrollbar(ctx, x + w - pad - GuiElement.scaled(6), listY, GuiElement.scaled(5), listH, _sealDetailScrollOffset * rowH, ids.Count * rowH, listH, false, rowH, "sealdetail");
        }
    }
}
