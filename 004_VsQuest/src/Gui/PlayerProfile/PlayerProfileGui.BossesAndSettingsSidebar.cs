/*
 * Draws the player profile's Bosses tab and its settings sidebar with Cairo, and handles clicks on
 * their pills and tabs. Boss entries from the last server packet go through GetSortedBosses, which
 * filters, sorts and caches them. DrawBossesTab then pins a filter row and a death-cause strip at
 * the top and draws one card per visible row under a clip, with a scrollbar below. Each draw pass
 * rebuilds the pill and tab hit rectangles, and the click handlers read them, so a click only sees
 * what the last draw laid out. Click handlers change filter, sort, page or panel state and request
 * redraws, so the next draw reflects the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Gui.Icons.Glyphs;
using VsQuest.Gui.Minimap;
using static Vintagestory.API.Client.GuiElement;

namespace VsQuest.Gui.PlayerProfile
{
    using Arc = ArcanumLib.Gui.Theme.ArcanumGuiTheme;

    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Pads the area by 16 scaled units, then takes height for the filter row and death strip
        /// from innerH, and fills what is left with whole rows. For example, if innerH were 250 and
        /// rowH 60, visibleRows is 4, and with 10 bosses the scroll offset is clamped to 0..6.
        /// </summary>
        private void DrawBossesTab(Context ctx, double x, double y, double w, double h)
        {
            double pad = scaled(16);
            double cy = y + pad;
            double innerH = h - pad * 2;

            // Returns null when the packet has no entry list; otherwise the filtered, sorted list,
            // possibly empty.
            var bosses = GetSortedBosses();
            // The empty check uses the raw entries, not the filtered list, so a filter that
            // matches nothing still shows the filter row and can be undone.
            if (_serverPacket?.BossEntries == null || _serverPacket.BossEntries.Count == 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(13));
                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 1);
                ctx.MoveTo(x + pad, y + pad + scaled(14));
                ctx.ShowText(L("brinevan:profile-bosses-none"));
                return;
            }

            // Filter row + death-causes strip are fixed at the top; the list scrolls beneath.
            double filterH = DrawBossFilterRow(ctx, x, x + pad, cy, w - pad * 2);
            cy += filterH;
            innerH -= filterH;
            double strip = DrawDeathCauseStrip(ctx, x + pad, cy, w - pad * 2);
            if (strip > 0) { cy += strip; innerH -= strip; }

            if (bosses == null || bosses.Count == 0) return;  // filters matched nothing

            const double rowH = BossCardH;
            // At least one row is shown even when the space left is shorter than a card.
            int visibleRows = Math.Max(1, (int)(innerH / rowH));
            // The clamp is needed because the list can shrink after a filter change or a new
            // packet while the old offset is kept.
            if (_bossScrollOffset < 0) _bossScrollOffset = 0;
            int maxScroll = Math.Max(0, bosses.Count - visibleRows);
            if (_bossScrollOffset > maxScroll) _bossScrollOffset = maxScroll;

            int startIdx = _bossScrollOffset;
            int endIdx = Math.Min(startIdx + visibleRows, bosses.Count);

            // The clip keeps partly visible cards inside the list area; the matching Restore after
            // the loop must stay paired with this Save.
            ctx.Save();
            ctx.Rectangle(x + pad, cy, w - pad * 2, innerH);
            ctx.Clip();

            double cardY = cy;

            for (int i = startIdx; i < endIdx; i++)
            {
                var boss = bosses[i];
                bool hasKills = boss.KillCount > 0;
                bool isTrial = boss.IsTrial;

                double cardH = rowH - scaled(4);
                double accentW = scaled(4);
                // The card width leaves 5 scaled units for the scrollbar plus a 4 unit gap.
                double cardW = w - pad * 2 - scaled(5) - scaled(4);

                // Records the card rectangle in the same drawing coordinates that IsHovering and
                // IsPressed test against.
                _cardBounds.Add((x + pad, cardY, cardW, cardH));
                bool hovered = IsHovering(x + pad, cardY, cardW, cardH);
                bool pressed = IsPressed(x + pad, cardY, cardW, cardH);

                var cardBg = hasKills ? new RGBA(0.12, 0.14, 0.10, 0.45) : new RGBA(0.10, 0.10, 0.12, 0.35);
                // Colour precedence is trial, then killed, then never killed; a killed trial boss
                // takes the trial colours.
                var cardBorder = isTrial ? new RGBA(0.65, 0.45, 0.95, 0.35) : hasKills ? new RGBA(0.55, 0.67, 0.90, 0.35) : new RGBA(0.35, 0.35, 0.40, 0.15);

                PlayerProfileDrawing.DrawCardBackground(ctx, x + pad, cardY, cardW, cardH, accentW, cardBg, cardBorder, hovered, pressed);
                if (hovered)
                {
                    // Tooltip coordinates are made relative to the content origin and anchored at
                    // the bottom of the row.
                    SetTooltip(BuildBossTooltip(boss), x + pad - contentDrawX, cardY + rowH - contentDrawY);
                    Arc.DrawSoftShadow(ctx, x + pad, cardY, cardW, cardH, accentW, scaled(3), 0.10);
                }

                var accentColor = isTrial ? new RGBA(0.65, 0.45, 0.95, 0.9) : hasKills ? new RGBA(0.55, 0.67, 0.90, 0.9) : new RGBA(0.30, 0.30, 0.35, 0.6);
                Arc.FillRoundedRect(ctx, x + pad + scaled(6), cardY + scaled(8), scaled(3), cardH - scaled(16), scaled(1.5), accentColor.WithAlpha(0.95));

                string typeLabel = isTrial ? L("brinevan:profile-bosses-tag-trial") : L("brinevan:profile-bosses-tag-hunt");
                var chipBg = isTrial ? new RGBA(0.20, 0.12, 0.32, 0.45) : new RGBA(0.10, 0.14, 0.22, 0.45);
                var chipFg = isTrial ? new RGBA(0.72, 0.55, 0.95, 0.85) : new RGBA(0.65, 0.75, 0.90, 0.85);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(10));
                // The bold 10-unit font is set first so the measured label width matches the chip
                // text that is drawn.
                double chipW = GetTextWidth(ctx, typeLabel) + scaled(12);
                double chipX = x + pad + cardW - scaled(12) - chipW;
                double chipY = cardY + scaled(4);
                PlayerProfileDrawing.DrawChip(ctx, chipX, chipY, chipBg, typeLabel, chipFg);

                double textX = x + pad + scaled(20);
                string killsWord = L("brinevan:profile-bosses-kills").ToLowerInvariant();
                var displayTitle = $"{GetBossDisplayName(boss)} | {boss.KillCount} {killsWord}";
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(13));
                ctx.SetSourceRGBA(hasKills ? 0.95 : 0.55, hasKills ? 0.92 : 0.55, hasKills ? 0.88 : 0.55, 1);
                // The title is truncated to leave room for the type chip plus a 40-unit margin.
                double maxTitleW = cardW - chipW - scaled(40);
                string titleText = TruncateText(ctx, displayTitle, maxTitleW);
                ctx.MoveTo(textX, cardY + scaled(ContentPad));
                ctx.ShowText(titleText);

                // Per-tier badges: "T2 ×1 ✦2" — clears + deathless clears for that tier
                if (boss.Tiers != null && boss.Tiers.Count > 0)
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(scaled(10));
                    double chipPadX = textX;
                    double chipRowY = cardY + scaled(LeaderEntryH);
                    // Badges stop at 62% of the card width so they do not run into the
                    // right-aligned best-tier label.
                    double chipMaxX = textX + cardW * 0.62;
                    foreach (var t in boss.Tiers)
                    {
                        string token = $"T{t.Tier} ×{t.Clears}";
                        double tokenW = GetTextWidth(ctx, token);
                        // The deathless part adds 12 units for the sparkle plus the width of the
                        // count digits, and nothing when there are no deathless clears.
                        double starW = t.DeathlessClears > 0 ? scaled(12) + GetTextWidth(ctx, t.DeathlessClears.ToString()) : 0;
                        // The first badge that does not fit ends the row; later tiers are skipped
                        // rather than wrapped.
                        if (chipPadX + tokenW + starW > chipMaxX) break;
                        ctx.SetSourceRGBA(0.7, 0.66, 0.62, 0.85);
                        ctx.MoveTo(chipPadX, chipRowY);
                        ctx.ShowText(token);
                        chipPadX += tokenW;
                        if (t.DeathlessClears > 0)
                        {
                            // draw a small sparkle in gold
                            double sparkCx = chipPadX + scaled(7);
                            double sparkCy = chipRowY - scaled(3.5);
                            double sparkR = scaled(4.0);
                            DrawSparkle(ctx, sparkCx, sparkCy, sparkR, new RGBA(0.95, 0.78, 0.35, 0.95));
                            ctx.SetSourceRGBA(0.95, 0.78, 0.35, 0.95);
                            ctx.MoveTo(chipPadX + scaled(12), chipRowY);
                            ctx.ShowText(t.DeathlessClears.ToString());
                            chipPadX += starW;
                        }
                        // A 14-unit gap separates each badge from the next.
                        chipPadX += scaled(14);
                    }
                }

                // Right side: best tier + time + server rank
                if (boss.BestTier > 0)
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(scaled(10));
                    ctx.SetSourceRGBA(0.72, 0.55, 0.95, 0.8);
                    string rightLabel = $"T{boss.BestTier}  {PlayerProfileDrawing.FormatTime(boss.BestTimeSeconds)}";
                    // The rank comes from the tier entry that matches BestTier; with no tiers or
                    // no match it is 0 and the rank is omitted.
                    int rank = boss.Tiers?.FirstOrDefault(t => t.Tier == boss.BestTier)?.ServerRank ?? 0;
                    if (rank > 0) rightLabel += $"  #{rank}";
                    double rightW = GetTextWidth(ctx, rightLabel);
                    // The label is right-aligned by subtracting its measured width from the card's
                    // right edge minus a margin.
                    ctx.MoveTo(x + pad + cardW - scaled(DialogTopMargin) - rightW, cardY + scaled(LeaderEntryH));
                    ctx.ShowText(rightLabel);
                }

                cardY += rowH;
            }

            ctx.Restore();

            // The scrollbar is drawn only when all rows together are taller than the list area;
            // the offset is passed in pixels, rows times rowH.
            double totalH = bosses.Count * rowH;
            if (totalH > innerH)
            {
                double barW = scaled(5);
                double barX = x + w - pad - barW;
                bool barHov = IsHovering(barX, cy, barW, innerH);
                DrawScrollbar(ctx, barX, cy, barW, innerH, _bossScrollOffset * rowH, totalH, innerH, barHov, rowH, "boss");
            }
        }

        // Deaths by causecode (most frequent first). Empty when the player has no logged deaths.
        private double DrawDeathCauseStrip(Context ctx, double x, double y, double w)
        {
            // Returning 0 lets the caller skip the strip without moving the list down.
            var causes = ParseDeathCauses();
            if (causes.Count == 0) return 0;

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(10));
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.85);
            string label = LF("brinevan:profile-overview-deathcauses", "Частые причины смерти");
            ctx.MoveTo(x, y + scaled(13));
            ctx.ShowText(label);

            // The Max guards against division by zero if the counts sum to 0. For counts 6, 3 and
            // 1 the total is 10, so the chips read 60%, 30% and 10%.
            int total = Math.Max(1, causes.Sum(c => c.Item2));
            double chipX = x + GetTextWidth(ctx, label) + scaled(10);

            var chipBg = new RGBA(0.40, 0.35, 0.25, 0.15);
            var chipFg = new RGBA(0.80, 0.77, 0.72, 0.90);
            // At most three causes are shown, and the loop stops at the first chip that would pass
            // the right edge.
            for (int i = 0; i < Math.Min(3, causes.Count); i++)
            {
                var (cause, n) = causes[i];
                string s = $"{DeathCauseName(cause)} · {Math.Round(100.0 * n / total)}%";
                // The font is set before measuring so the chip width matches the 9.5-unit text
                // that DrawChip draws.
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(9.5));
                double cw = GetTextWidth(ctx, s) + scaled(12);
                if (chipX + cw > x + w) break;
                PlayerProfileDrawing.DrawChip(ctx, chipX, y + scaled(1), chipBg, s, chipFg, scaled(9.5), scaled(18));
                chipX += cw + scaled(6);
            }

            // The height is a fixed 28 units whatever number of chips fit.
            return scaled(28);
        }

        /// <summary>
        /// Builds a tooltip with a coloured name line, the total kill count, and one line per tier.
        /// A null entry yields null, and an entry without tiers stops after the kill line.
        /// </summary>
        private string BuildBossTooltip(PlayerProfileBossEntry b)
        {
            if (b == null) return null;
            var sb = new System.Text.StringBuilder();

            sb.Append(b.IsTrial ? "^#b88cf2 " : "^#a6bfe6 ").Append(GetBossDisplayName(b));
            sb.Append('\n').Append(LF("brinevan:profile-boss-tip-kills", "Побед всего")).Append(": ").Append(b.KillCount);

            if (b.Tiers == null || b.Tiers.Count == 0) return sb.ToString();

            string lblBest = LF("brinevan:profile-boss-tip-best", "лучшее");
            // These localized strings are format templates with placeholders that are filled by
            // string.Format below.
            string lblDeathless = LF("brinevan:profile-boss-tip-deathless-n", "без смертей: {0}");
            string lblRecord = LF("brinevan:profile-boss-tip-record", "рекорд: {0}, {1}");
            string lblRank = LF("brinevan:profile-boss-tip-rank", "#{0} на сервере");

            foreach (var t in b.Tiers)
            {
                sb.Append('\n');
                // A first place on the server gives that tier line its own colour tag.
                if (t.ServerRank == 1) sb.Append("^#f2c14e ");
                sb.Append('T').Append(t.Tier).Append(": ×").Append(t.Clears);
                if (t.DeathlessClears > 0) sb.Append("  · ").Append(string.Format(lblDeathless, t.DeathlessClears));
                if (t.BestTimeSeconds > 0) sb.Append("  · ").Append(lblBest).Append(' ').Append(PlayerProfileDrawing.FormatTime(t.BestTimeSeconds));
                // The player's own rank is preferred; the record holder and time are shown only
                // when there is no rank and both are present.
                if (t.ServerRank > 0) sb.Append("  · ").Append(string.Format(lblRank, t.ServerRank));
                else if (!string.IsNullOrWhiteSpace(t.RecordHolder) && t.RecordSeconds > 0)
                    sb.Append("  · ").Append(string.Format(lblRecord, t.RecordHolder, PlayerProfileDrawing.FormatTime(t.RecordSeconds)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves a name in this order: mob localization for the entity code unless it still
        /// looks like a raw code, then the name key's translation, then BossName, then "???".
        /// Results are cached per entry key.
        /// </summary>
        private string GetBossDisplayName(PlayerProfileBossEntry entry)
        {
            if (entry == null) return "???";
            // The key joins all three fields, so entries that share an entity code but differ in
            // name are cached apart.
            var key = entry.BossEntityCode + "|" + entry.BossNameKey + "|" + entry.BossName;
            if (_bossNameCache.TryGetValue(key, out var cached)) return cached;
            string resolved = "???";
            if (!string.IsNullOrWhiteSpace(entry.BossEntityCode))
            {
                var mapped = MobLocalizationUtils.GetMobDisplayName(entry.BossEntityCode);
                if (!string.IsNullOrWhiteSpace(mapped) && !PlayerProfileDrawing.LooksLikeRawCode(mapped)) resolved = mapped;
            }
            if (resolved == "???" && !string.IsNullOrWhiteSpace(entry.BossNameKey))
            {
                var raw = LocalizationUtils.GetSafe(entry.BossNameKey);
                // A translation equal to the key itself means no translation exists, so it is not
                // used.
                if (!string.IsNullOrWhiteSpace(raw) && !raw.Equals(entry.BossNameKey, StringComparison.OrdinalIgnoreCase)) resolved = raw;
            }
            if (resolved == "???") resolved = entry.BossName ?? "???";
            _bossNameCache[key] = resolved;
            return resolved;
        }

        /// <summary>
        /// Caches the list against the filter, the sort flag and the identity of the packet object,
        /// so a new packet or a changed filter or sort rebuilds it.
        /// </summary>
        private System.Collections.Generic.List<PlayerProfileBossEntry> GetSortedBosses()
        {
            var src = _serverPacket?.BossEntries;
            if (src == null) return null;
            string key = (_bossFilterCategory ?? "*") + "|" + _bossSortByName;
            if (_cachedBossList != null && _cachedBossPacket == _serverPacket && _cachedBossKey == key) return _cachedBossList;

            // A null filter means all categories; entries with no CategoryKey compare as an empty
            // string, which is the "other" category.
            var filtered = src.Where(b => b != null && (_bossFilterCategory == null ||
                string.Equals(b.CategoryKey ?? "", _bossFilterCategory, StringComparison.OrdinalIgnoreCase)));

            // "Sort by name" → killed bosses first, then A→Z; otherwise by kills.
            var ordered = _bossSortByName
                ? filtered.OrderByDescending(b => b.KillCount > 0).ThenBy(b => GetBossDisplayName(b), StringComparer.CurrentCultureIgnoreCase)
                : filtered.OrderByDescending(b => b.KillCount).ThenBy(b => GetBossDisplayName(b), StringComparer.CurrentCultureIgnoreCase);
            // Sorting calls GetBossDisplayName, so building the list also fills the name cache.
            _cachedBossList = ordered.ToList();
            _cachedBossPacket = _serverPacket;
            _cachedBossKey = key; return _cachedBossList;
        }

        private List<string> GetBossCategories()
        {
            var src = _serverPacket?.BossEntries;
            if (src == null) return new List<string>();
            // Null keys become an empty string so they form a single category; duplicates that
            // differ only in case are merged, and the first occurrence is kept.
            return src.Where(b => b != null).Select(b => b.CategoryKey ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Localized label for a type category key; falls back to a formatted raw code.
        private string BossCategoryLabel(string key)
        {
            // The empty or blank key is the bucket for entries without a category.
            if (string.IsNullOrWhiteSpace(key)) return LF("brinevan:profile-bosses-filter-other", "Прочие");
            var loc = LocalizationUtils.GetSafe(key);
            return !string.IsNullOrWhiteSpace(loc) && !loc.Equals(key, StringComparison.OrdinalIgnoreCase) ? loc : PlayerProfileDrawing.FormatRawBossName(key);
        }

        // Sort + type filters, pinned at the top of the Bosses tab. Pills that don't fit
        // are left out. Returns the total height consumed.
        private double DrawBossFilterRow(Context ctx, double originX, double x, double y, double w)
        {
            // Clearing here makes hit tests reflect only the pills drawn in this pass.
            _bossFilterBounds.Clear();
            double rowH = scaled(20);

            var cats = GetBossCategories();
            if (_bossFilterCategory != null && !cats.Contains(_bossFilterCategory, StringComparer.OrdinalIgnoreCase))
                _bossFilterCategory = null; // category gone → fall back to All

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(scaled(10));

            // Sort toggle, pinned to the right edge of the row.
            string sortLabel = _bossSortByName ? LF("brinevan:profile-bosses-sort-name", "По имени") : LF("brinevan:profile-bosses-sort-kills", "По победам");
            double sortPillW = GetTextWidth(ctx, sortLabel) + scaled(16);
            // The sort pill is sized to its label plus 16 units and placed against the right edge
            // of the row.
            double sortX = x + w - sortPillW;
            DrawBossPill(ctx, originX, sortX, y, sortPillW, rowH, sortLabel, false, "sort");

            // With a single category a filter adds nothing, so only the sort pill is shown.
            if (cats.Count > 1)
            {
                double px = x;
                // Category pills stop 8 units before the sort pill.
                double limit = sortX - scaled(8);
                // "cat:*" stands for All; TryClickBossFilter maps it back to a null filter.
                var options = new List<(string Label, string Action, bool Active)> { (LF("brinevan:profile-bosses-filter-all", "Все"), "cat:*", _bossFilterCategory == null) };
                foreach (var c in cats) options.Add((BossCategoryLabel(c), "cat:" + c, string.Equals(_bossFilterCategory, c, StringComparison.OrdinalIgnoreCase)));

                foreach (var opt in options)
                {
                    double pillW = GetTextWidth(ctx, opt.Label) + scaled(16);
                    if (px + pillW > limit) break;
                    DrawBossPill(ctx, originX, px, y, pillW, rowH, opt.Label, opt.Active, opt.Action);
                    px += pillW + scaled(6);
                }
            }
            // Adds an 8-unit gap below the pills to the height that is returned.
            return rowH + scaled(8);
        }

        private void DrawBossPill(Context ctx, double originX, double bx, double by, double bw, double bh, string label, bool active, string action)
        {
            bool hov = IsHovering(bx, by, bw, bh);
            bool prs = IsPressed(bx, by, bw, bh);
            PlayerProfileDrawing.DrawPillButton(ctx, bx, by, bw, bh, label, hov, prs, active
                ? Arc.Accent.WithAlpha(0.35)
                : new RGBA(0.18, 0.16, 0.14, 0.45));
            // Bounds are stored relative to originX and contentDrawY, the local space in which
            // TryClickBossFilter receives click positions.
            _bossFilterBounds.Add((bx - originX, by - contentDrawY, bw, bh, action));
        }

        /// <summary>
        /// Returns the index of the first pill whose rectangle, edges included, holds the point, or
        /// -1 if none does.
        /// </summary>
        private int HitTestBossFilter(double localX, double localY)
        {
            for (int i = 0; i < _bossFilterBounds.Count; i++)
            {
                var (fx, fy, fw, fh, _) = _bossFilterBounds[i];
                if (localX >= fx && localX <= fx + fw && localY >= fy && localY <= fy + fh) return i;
            }
            return -1;
        }

        private bool TryClickBossFilter(double localX, double localY)
        {
            int hit = HitTestBossFilter(localX, localY);
            if (hit < 0) return false;
            string action = _bossFilterBounds[hit].Item5;
            if (action == "sort") _bossSortByName = !_bossSortByName;
            else if (action.StartsWith("cat:"))
            {
                // Strips the four-character "cat:" prefix to get the category key.
                string cat = action.Substring(4);
                _bossFilterCategory = cat == "*" ? null : cat;
            }
            _bossScrollOffset = 0; // re-paginate from the top on filter change
            capi.Gui.PlaySound("menubutton_press", false, 1f);
            // The changed filter or sort gives a new cache key, so the next draw rebuilds the boss
            // list.
            RequestRedraw(false);
            return true;
        }
        /// <summary>
        /// Setting _notifyOpen to false first keeps SetNotifyOpen from returning early, so the
        /// scroll reset and redraws run even when the panel is already open.
        /// </summary>
        public void OpenSettings() { OpenToTab(0); _notifyOpen = false; SetNotifyOpen(true); }

        private void DrawNotifyGear(Context ctx, ElementBounds b)
        {
            // Reset to zero size first so that, when the gear is hidden, HitNotifyGear sees size 0
            // and rejects clicks.
            _notifyGearBtn = (0, 0, 0);
            if (IsViewingOtherProfile) return; // settings panel edits the VIEWER's own config — never shown on a public profile

            double sz = scaled(30);
            double cx = b.drawX + scaled(DialogTopMargin);
            // The 30-unit button is centred vertically in the bounds.
            double cy = b.drawY + (b.OuterHeight - sz) / 2;
            if (_notifyOpen) PlayerProfileDrawing.DrawCardBackground(ctx, cx, cy, sz, sz, scaled(4), Arc.SurfaceCard.WithAlpha(0.5), Arc.Accent.WithAlpha(0.5), false, false);
            else PlayerProfileDrawing.DrawCardBackground(ctx, cx, cy, sz, sz, scaled(4), new RGBA(0.08, 0.08, 0.1, 0.3), Arc.BorderSilver.WithAlpha(0.12), false, false);
            ctx.SetSourceRGBA(0.92, 0.8, 0.55, _notifyOpen ? 1.0 : 0.55);
            ProfileGlyphs.Draw(ctx, "gear", cx + sz / 2, cy + sz / 2, sz * 0.32);
            _notifyGearBtn = (cx, cy, sz);
        }

        private void DrawSettingsSidebar(Context ctx, double x, double tabY, double w, double pad, double tabH, double tabGap, double r)
        {
            _settingsTabBounds.Clear();
            double tabX = x + pad;
            double tabW = w - pad * 2;
            // A "back" entry is put before the configured pages and takes its glyph slot as a
            // chevron.
            var pages = new List<(string Id, string Key, string Glyph)> { ("back", "brinevan:settings-back", "") };
            pages.AddRange(SettingsPages);
            foreach (var p in pages)
            {
                var id = p.Id;
                var key = p.Key;
                var glyph = p.Glyph;
                bool isActive = (id == _settingsPage);
                bool isHov = IsHovering(tabX, tabY, tabW, tabH);
                var bg = isActive ? Arc.SurfaceCard.WithAlpha(0.5) : isHov ? new RGBA(0.12, 0.12, 0.14, 0.45) : new RGBA(0.08, 0.08, 0.1, 0.3);
                var bd = isActive ? Arc.Accent.WithAlpha(0.4) : Arc.BorderSilver.WithAlpha(0.12);
                PlayerProfileDrawing.DrawCardBackground(ctx, tabX, tabY, tabW, tabH, r, bg, bd, false, false);
                double gx = tabX + scaled(20), gy = tabY + tabH / 2;
                ctx.SetSourceRGBA(0.92, 0.8, 0.55, isActive ? 1 : 0.75);
                // The "music" glyph is drawn by DrawNote, any other non-empty glyph by
                // ProfileGlyphs, and an empty glyph as a back chevron.
                if (glyph == "music") DrawNote(ctx, gx, gy, scaled(8));
                else if (glyph.Length > 0) ProfileGlyphs.Draw(ctx, glyph, gx, gy, scaled(8));
                else // chevron back
                {
                    double cs = scaled(6);
                    ctx.LineWidth = scaled(2.2);
                    ctx.MoveTo(gx + cs * 0.6, gy - cs); ctx.LineTo(gx - cs * 0.4, gy); ctx.LineTo(gx + cs * 0.6, gy + cs);
                    ctx.Stroke();
                }
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, isActive ? FontWeight.Bold : FontWeight.Normal);
                ctx.SetFontSize(scaled(13));
                ctx.SetSourceRGBA(0.92, 0.88, 0.8, isActive ? 1 : 0.8);
                ctx.MoveTo(tabX + scaled(40), gy + scaled(4.5));
                ctx.ShowText(TruncateText(ctx, L(key), tabW - scaled(46)));
                // These bounds are in drawing coordinates, and HandleSettingsSidebarClick compares
                // click positions with them directly.
                _settingsTabBounds.Add((tabX, tabY, tabW, tabH, id));
                // An extra 10 units after the back entry sets it apart from the page tabs.
                tabY += tabH + tabGap + (id == "back" ? scaled(10) : 0);
            }
        }

        private static void DrawNote(Context ctx, double cx, double cy, double s)
        {
            // The head is an ellipse, a circle scaled by 0.75 vertically; Restore comes before
            // Fill, so the path keeps its squashed shape while the transform is undone for the
            // strokes that follow.
            ctx.NewPath(); ctx.Save(); ctx.Translate(cx - s * 0.3, cy + s * 0.55); ctx.Scale(1, 0.75); ctx.Arc(0, 0, s * 0.42, 0, Math.PI * 2); ctx.Restore(); ctx.Fill();
            ctx.LineWidth = s * 0.2; ctx.MoveTo(cx + s * 0.1, cy + s * 0.5); ctx.LineTo(cx + s * 0.1, cy - s * 0.9);
            // The flag is a Bezier curve from the top of the stem, stroked together with the stem.
            ctx.CurveTo(cx + s * 0.4, cy - s * 0.6, cx + s * 0.8, cy - s * 0.5, cx + s * 0.6, cy - s * 0.05); ctx.Stroke();
        }

        /// <summary>
        /// Clicks are ignored while the panel is closed. The first tab holding the point wins: back
        /// closes the panel, a new page is selected, and a click on the active page only plays the
        /// sound but still counts as handled.
        /// </summary>
        private bool HandleSettingsSidebarClick(double relX, double relY)
        {
            if (!_notifyOpen) return false;
            foreach (var (tx, ty, tw, th, id) in _settingsTabBounds)
            {
                if (relX < tx || relX > tx + tw || relY < ty || relY > ty + th) continue;
                capi.Gui.PlaySound("menubutton_press", false, 1f);
                if (id == "back") SetNotifyOpen(false);
                else if (id != _settingsPage)
                {
                    _settingsPage = id;
                    // Opening the discord page clears any pending unlink confirmation and asks the
                    // link system for its status; the null-conditional skips the request if that
                    // system is not loaded.
                    if (id == "discord")
                    {
                        _dlConfirmUnlink = false;
                        capi.ModLoader.GetModSystem<DiscordLinkSystem>(true)?.Request("status");
                    }
                    // Each page change scrolls back to the top.
                    _notifyScroll = 0;
                    RequestSidebarRedraw();
                    RequestRedraw(false);
                }
                return true;
            }
            return false;
        }

        private bool HitNotifyGear(double relX, double relY)
        {
            // Clicks count only after a gear has been recorded and the sidebar has a width.
            if (_notifyGearBtn.Item3 <= 0 || sidebarDrawW <= 0) return false;
            double sz = scaled(66);
            // The hit area is a fixed band 48 units wide and 66 units tall, ending at the
            // sidebar's top edge, and not the stored gear rectangle.
            double x = sidebarDrawX + scaled(6), y = sidebarDrawY - sz;
            return relX >= x && relX <= x + scaled(48) && relY >= y && relY < sidebarDrawY;
        }

        private void SetNotifyOpen(bool open)
        {
            // Does nothing when the state is unchanged. Otherwise it resets the scroll and redraws
            // the frame, the sidebar and the content.
            if (_notifyOpen == open) return;
            _notifyOpen = open;
            _notifyScroll = 0;
            RequestFrameRedraw();
            RequestSidebarRedraw();
            RequestRedraw(false);
        }
    }
}
