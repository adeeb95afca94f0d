/*
 * Handles pointer hover for the profile dialog and draws its leaderboard tab. ComputeHoverKey
 * turns a pointer position into a string key such as "sidebar:2", "tab:0:card:3" or
 * "custom-tooltip:1". The redraw and tooltip helpers parse those keys back, so only the affected
 * custom-draw elements are refreshed. The hit tests read bounds lists that the draw code fills, so
 * a region can only be hovered after it has been drawn at least once. DrawLeadersTab stores
 * category-button and row bounds for this purpose. Leaderboard data is requested through the
 * network handler and cached per category when OnLeaderboardReceived runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using ArcanumLib.Gui.Theme;
using Newtonsoft.Json;
using VsQuest;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using static Vintagestory.API.Client.GuiElement;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui
    {
        /// <summary>
        /// Accepts only keys of the form "tab:3:card:N" with N from 0 to 2, the card keys
        /// ComputeHoverKey builds on tab 3. For example, "tab:3:card:2" gives 2, while
        /// "tab:3:card:5" returns false. On a false result slot is -1 when the key is null or lacks
        /// the prefix, 0 when the suffix is not a number, or the parsed value when it is out of
        /// range.
        /// </summary>
        private static bool TryGetSealHoverSlot(string hoverKey, out int slot)
        {
            const string prefix = "tab:3:card:";
            slot = -1;
            return hoverKey != null
                && hoverKey.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(hoverKey.Substring(prefix.Length), out slot)
                && slot >= 0 && slot < 3;
        }

        /// <summary>
        /// Same parsing as the seal variant, but for "tab:0:card:N" keys, and it accepts six slots,
        /// 0 to 5.
        /// </summary>
        private static bool TryGetOverviewHoverSlot(string hoverKey, out int slot)
        {
            const string prefix = "tab:0:card:";
            slot = -1;
            return hoverKey != null
                && hoverKey.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(hoverKey.Substring(prefix.Length), out slot)
                && slot >= 0 && slot < 6;
        }

        /// <summary>
        /// Redraws only the hover elements of the slot the pointer left and the slot it entered,
        /// not the whole dialog. When both keys resolve to the same slot, the second redraw is
        /// skipped. A missing composer or element makes the call do nothing.
        /// </summary>
        private void RedrawOverviewHoverSlots(string previousKey, string currentKey)
        {
            if (TryGetOverviewHoverSlot(previousKey, out int prevSlot))
                SingleComposer?.GetCustomDraw($"overview-hover-{prevSlot}")?.Redraw();

            if (TryGetOverviewHoverSlot(currentKey, out int curSlot) && curSlot != prevSlot)
                SingleComposer?.GetCustomDraw($"overview-hover-{curSlot}")?.Redraw();
        }

        /// <summary>
        /// Seal-tab counterpart of the overview redraw, targeting the "seal-hover-N" custom draws.
        /// </summary>
        private void RedrawSealHoverSlots(string previousKey, string currentKey)
        {
            if (TryGetSealHoverSlot(previousKey, out int prevSlot))
                SingleComposer?.GetCustomDraw($"seal-hover-{prevSlot}")?.Redraw();

            if (TryGetSealHoverSlot(currentKey, out int curSlot) && curSlot != prevSlot)
                SingleComposer?.GetCustomDraw($"seal-hover-{curSlot}")?.Redraw();
        }

        // Tooltip diferido: solo se muestra si el puntero sigue sobre el mismo elemento.
        private void ShowCustomTooltipIfStill(string key)
        {
            // The key was captured when the tooltip was scheduled; if the pointer has since moved
            // to another key, or the dialog closed, nothing is shown.
            if (!IsOpened() || _lastHoverKey != key) return;
            // The index comes from a "custom-tooltip:i" key and is checked against the list's
            // current count, so a stale index cannot read out of range.
            if (!int.TryParse(key.Substring("custom-tooltip:".Length), out int idx) || idx < 0 || idx >= _customTooltipBounds.Count) return;

            // Stored tooltip positions share the space of contentDrawX/Y, so subtracting them
            // gives content-local coordinates for SetTooltip.
            var (tipX, tipY, _, _, text) = _customTooltipBounds[idx];
            SetTooltip(text, tipX - contentDrawX, tipY - contentDrawY);
            _customTooltipShown = true;
            SingleComposer?.GetCustomDraw("custom-tab-tooltip")?.Redraw();
        }

        /// <summary>
        /// Edges are inclusive, and the test is always false while the mouse is outside the dialog;
        /// coordinates must be in the same space as _hoverX/_hoverY.
        /// </summary>
        public bool IsHovering(double x, double y, double w, double h) =>
            _mouseInside && _hoverX >= x && _hoverX <= x + w && _hoverY >= y && _hoverY <= y + h;
        public bool IsPressed(double x, double y, double w, double h) => _mousePressed && IsHovering(x, y, w, h);

        /// <summary>
        /// Checks run in priority order and the first hit wins, so earlier regions shadow later
        /// ones where they overlap. Some lists are compared in dialog-relative coordinates
        /// (relX/relY) and others in content-local ones (localX/localY), matching how each set of
        /// bounds was stored.
        /// </summary>
        private string ComputeHoverKey(double relX, double relY)
        {
            static bool Hit(double px, double py, double bx, double by, double bw, double bh) =>
                px >= bx && px <= bx + bw && py >= by && py <= by + bh;

            // "none" means the pointer is not over the dialog at all, unlike "outside", which
            // means inside the dialog but off the content area.
            if (!_mouseInside) return "none";

            // A width of 0 means the leaders button has not been laid out, so it cannot be hit
            // yet.
            if (IsTabVisible(6) && _leadersBtnW > 0 && Hit(relX, relY, _leadersBtnX, _leadersBtnY, _leadersBtnW, _leadersBtnH))
                return "sidebar:6";

            if (Hit(relX, relY, sidebarDrawX, sidebarDrawY, sidebarDrawW, sidebarDrawH))
            {
                foreach (var (tabX, tabY, tabW, tabH, tabIdx) in _sidebarTabBounds)
                {
                    if (Hit(relX, relY, tabX, tabY, tabW, tabH)) return $"sidebar:{tabIdx}";
                }
            }

            // From here on only the content area matters; a point past its edges returns
            // "outside", so no tab-specific check runs.
            double localX = relX - contentDrawX;
            double localY = relY - contentDrawY;
            if (localX < 0 || localY < 0 || localX > contentDrawW || localY > contentDrawH) return "outside";

            // Custom tabs (index CustomTabBaseIndex and up) and tab 3 are the only ones whose
            // tooltip and hover regions are tested.
            if (curTab >= CustomTabBaseIndex || curTab == 3)
            {
                for (int i = 0; i < _customTooltipBounds.Count; i++)
                {
                    var (tipX, tipY, tipW, tipH, _) = _customTooltipBounds[i];
                    // Tooltip bounds are stored in relX space, so they are shifted by the content
                    // origin to compare against localX/localY.
                    if (Hit(localX, localY, tipX - contentDrawX, tipY - contentDrawY, tipW, tipH)) return $"custom-tooltip:{i}";
                }
                for (int i = 0; i < _customHoverBounds.Count; i++)
                {
                    var (hx, hy, hw, hh) = _customHoverBounds[i];
                    if (Hit(relX, relY, hx, hy, hw, hh)) return $"custom-hover:{i}";
                }
            }

            if (curTab == 4)
            {
                // The filter-button hit tests take content-local coordinates and return -1 for a
                // miss.
                int filter = HitTestAchievementFilterButton(localX, localY);
                if (filter >= 0) return $"ach-filter:{filter}";
            }
            if (curTab == 0)
            {
                int showcase = HitTestShowcaseSlot(localX, localY);
                if (showcase >= 0) return $"overview-showcase:{showcase}";
            }
            if (curTab == 1)
            {
                int filter = HitTestBossFilter(localX, localY);
                if (filter >= 0) return $"boss-filter:{filter}";
            }
            if (curTab == 2)
            {
                int filter = HitTestQuestFilterButton(localX, localY);
                if (filter >= 0) return $"quest-filter:{filter}";
            }

            if (curTab == 3 && _showingSealDetail)
            {
                // The back button's geometry is recomputed here from ContentPad and fixed scaled
                // sizes, not read from stored bounds.
                double pad = scaled(ContentPad);
                double backW = scaled(90);
                double backH = scaled(24);
                double backX = contentDrawX + pad;
                double backY = contentDrawY + pad;
                if (Hit(relX, relY, backX, backY, backW, backH)) return "seal-detail:back";
                // The equip button is only testable once its width has been set above 0.
                if (_sealEquipBtnW > 0 && Hit(relX, relY, _sealEquipBtnX, _sealEquipBtnY, _sealEquipBtnW, _sealEquipBtnH)) return "seal-detail:equip";
            }

            if (curTab == 4)
            {
                // Pins are tested before claim buttons, so a pin wins where the two overlap.
                foreach (var (px, py, pw, ph, pinIdx) in _pinIconBounds)
                {
                    if (Hit(relX, relY, px, py, pw, ph)) return $"tab:4:pin:{pinIdx}";
                }
                foreach (var (bx, by, bw, bh, claimIdx) in _claimBtnBounds)
                {
                    if (Hit(relX, relY, bx, by, bw, bh)) return $"tab:4:claim:{claimIdx}";
                }
            }

            if (curTab == 6)
            {
                for (int i = 0; i < _leaderCategoryKeys.Length; i++)
                {
                    // DrawLeadersTab stores these bounds as offsets from the origin it was drawn
                    // at, so they are compared with local coordinates; width 0 marks a button not
                    // drawn yet.
                    double bx = _leaderCategoryBtnBounds[i, 0];
                    double by = _leaderCategoryBtnBounds[i, 1];
                    double bw = _leaderCategoryBtnBounds[i, 2];
                    double bh = _leaderCategoryBtnBounds[i, 3];
                    if (bw > 0 && Hit(localX, localY, bx, by, bw, bh)) return $"leader-cat:{i}";
                }
            }

            // Card keys carry the current tab number, and these are the keys the overview and seal
            // slot parsers read. The index is a position in _cardBounds, so for the leaderboard it
            // counts visible rows, not ranks.
            for (int i = 0; i < _cardBounds.Count; i++)
            {
                var (cx, cy, cw, ch) = _cardBounds[i];
                if (Hit(relX, relY, cx, cy, cw, ch)) return $"tab:{curTab}:card:{i}";
            }

            // On tab 5 generic cards are checked first, then the rune filter, slots, abilities and
            // cards.
            if (curTab == 5)
            {
                int filter = HitTestRuneFilterButton(localX, localY);
                if (filter >= 0) return $"rune-filter:{filter}";

                foreach (var (sx, sy, sw, sh, slot) in _runeSlotBounds)
                {
                    if (Hit(relX, relY, sx, sy, sw, sh)) return $"tab:5:rune-slot:{slot}";
                }
                for (int i = 0; i < _runeAbilityBounds.Count; i++)
                {
                    var (ax, ay, aw, ah, _, _, _, _, _) = _runeAbilityBounds[i];
                    if (Hit(relX, relY, ax, ay, aw, ah)) return $"tab:5:rune-ability:{i}";
                }
                for (int i = 0; i < _runeCardBounds.Count; i++)
                {
                    var (rx, ry, rw, rh, _) = _runeCardBounds[i];
                    if (Hit(relX, relY, rx, ry, rw, rh)) return $"tab:5:rune-card:{i}";
                }
            }

            // Any other point inside the content area resolves to the bare tab key.
            return $"tab:{curTab}";
        }

        private void RequestLeaderboardData()
        {
            // If the handler mod system is not found, no request is sent and the tab stays on its
            // loading message.
            var nh = capi.ModLoader.GetModSystem<PlayerProfileNetworkHandler>();
            nh?.RequestLeaderboard(_leaderCategory);
        }

        private void OnLeaderboardReceived(LeaderboardResponse response)
        {
            if (response == null) return;
            if (response.Category != _leaderCategory) return; // respuesta desfasada
            // Entries are cached together with their category, so a later category switch
            // invalidates them without clearing.
            _cachedLeaderEntries = response.Entries;
            _cachedLeaderCategory = response.Category;
            if (IsOpened() && curTab == 6) RequestRedraw();
        }

        private List<LeaderboardEntry> GetCachedLeaderEntries()
        {
            // A null result means nothing usable is cached, and DrawLeadersTab shows the loading
            // text for it. An empty list instead shows the "no entries" text.
            if (_cachedLeaderEntries != null && _cachedLeaderCategory == _leaderCategory)
                return _cachedLeaderEntries;
            return null;
        }

        /// <summary>
        /// Scores are cast to int, which truncates, so 3.9 hours shows as 3. Only playtime and
        /// online use the hours format; every other category, named or not, prints the bare
        /// integer.
        /// </summary>
        private string FormatLeaderScore(string category, double score) => category switch
        {
            "playtime" or "online" => LocalizationUtils.GetSafe("brinevan:time-h", ((int)score).ToString()),
            "achievements" or "bosses" or "quests" or "pvp" => ((int)score).ToString(),
            _ => ((int)score).ToString()
        };

        /// <summary>
        /// Draws a row of category pill buttons and then a clipped, scrollable list of ranked
        /// entries. While drawing it records button bounds and visible row bounds for
        /// ComputeHoverKey.
        /// </summary>
        private void DrawLeadersTab(Context ctx, double x, double y, double w, double h)
        {
            double scaledPad = scaled(ContentPad);
            double btnH = scaled(24);
            double gap = scaled(6);
            double catY = y + scaledPad;
            double catX = x + scaledPad;

            // --- Pill buttons horizontales: categorías ---
            for (int i = 0; i < _leaderCategoryKeys.Length; i++)
            {
                string label = L("brinevan:leader-cat-" + _leaderCategoryKeys[i]);
                // Each pill is as wide as its label plus 16 scaled units, and the pills are laid
                // out left to right without wrapping.
                double btnW = GetTextWidth(ctx, label) + scaled(16);
                bool isActive = _leaderCategory == _leaderCategoryKeys[i];
                bool isHover = IsHovering(catX, catY, btnW, btnH);
                bool isPressed = IsPressed(catX, catY, btnW, btnH);
                PlayerProfileDrawing.DrawPillButton(ctx, catX, catY, btnW, btnH, label,
                    isHover, isPressed, isActive ? ArcanumGuiTheme.Accent.WithAlpha(0.35) : new RGBA(0.18, 0.16, 0.14, 0.45));
                // Bounds are stored relative to x/y, which is why ComputeHoverKey compares them
                // with content-local coordinates.
                _leaderCategoryBtnBounds[i, 0] = catX - x;
                _leaderCategoryBtnBounds[i, 1] = catY - y;
                _leaderCategoryBtnBounds[i, 2] = btnW;
                _leaderCategoryBtnBounds[i, 3] = btnH;
                catX += btnW + gap;
            }

            // --- Lista de posiciones con scroll ---
            // contentStartY: debajo de las pill buttons, con 10px de separación.
            double contentStartY = catY + btnH + scaled(10);
            // The list fills the height left below the pills, minus the bottom padding.
            double scrollAreaH = (h - (contentStartY - y)) - scaledPad;
            double scrollBarW = scaled(5);
            double listW = w - scaledPad * 2;
            // The row width leaves room for the scrollbar plus a 4-unit gap.
            double rowW = listW - scrollBarW - scaled(4);

            var entries = GetCachedLeaderEntries();
            // It returns early on null or empty data, so no row bounds are added and no scrollbar
            // is drawn.
            if (entries == null || entries.Count == 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(scaled(13));
                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 1);
                string msg = entries == null
                    ? L("brinevan:leader-loading")
                    : L("brinevan:leader-empty");
                ctx.MoveTo(x + scaledPad, contentStartY + scaled(14));
                ctx.ShowText(msg);
                return;
            }

            double rowH = LeaderEntryH;
            double totalH = entries.Count * rowH;
            // The offset is clamped to 0..maxScroll. With 20 entries, a row height of 30 and a
            // 400-high area, totalH is 600 and maxScroll is 200.
            int maxScroll = (int)Math.Max(0, totalH - scrollAreaH);
            if (_leaderScrollOffset < 0) _leaderScrollOffset = 0;
            if (_leaderScrollOffset > maxScroll) _leaderScrollOffset = maxScroll;
            int scroll = _leaderScrollOffset;

            // Clipping keeps partly scrolled rows inside the list rectangle; the matching Restore
            // comes after the row loop.
            ctx.Save();
            ctx.Rectangle(x + scaledPad, contentStartY, listW, scrollAreaH);
            ctx.Clip();

            // One extra row is drawn on each side of the visible range. With scroll 200, rowH 30
            // and area 400, firstVisible is floor(6.67)-1 = 5 and lastVisible is min(19, 20+1) =
            // 19. The first row starts 50 units above contentStartY.
            int firstVisible = Math.Max(0, (int)Math.Floor(scroll / rowH) - 1);
            int lastVisible = Math.Min(entries.Count - 1, (int)Math.Floor((scroll + scrollAreaH) / rowH) + 1);
            double rowY = contentStartY + firstVisible * rowH - scroll;
            string localPuid = capi.World.Player?.PlayerUID;

            for (int i = firstVisible; i <= lastVisible; i++)
            {
                var entry = entries[i];
                double cardH = rowH - scaled(4);
                _cardBounds.Add((x + scaledPad, rowY, rowW, cardH));
                // An empty or missing local UID never matches, so no row is highlighted then.
                bool isLocal = !string.IsNullOrEmpty(localPuid) && entry.PlayerUID == localPuid;
                bool isHover = IsHovering(x + scaledPad, rowY, rowW, cardH);
                bool isPressed = IsPressed(x + scaledPad, rowY, rowW, cardH);

                // The local player's background takes precedence over the hover background.
                var rowBg = isLocal ? new RGBA(0.18, 0.16, 0.08, 0.5) : isHover ? new RGBA(0.14, 0.13, 0.11, 0.5) : new RGBA(0.10, 0.10, 0.12, 0.35);
                RGBA rowBorder;
                // The local player's border comes first, then gold, silver and bronze tints for
                // ranks 1 to 3. Hover raises the tint's opacity.
                if (isLocal)
                    rowBorder = new RGBA(0.95, 0.82, 0.45, 0.4);
                else if (entry.Rank == 1)
                    rowBorder = new RGBA(0.95, 0.82, 0.45, isHover ? 0.85 : 0.65);
                else if (entry.Rank == 2)
                    rowBorder = new RGBA(0.8, 0.8, 0.82, isHover ? 0.75 : 0.55);
                else if (entry.Rank == 3)
                    rowBorder = new RGBA(0.8, 0.55, 0.35, isHover ? 0.75 : 0.55);
                else
                    rowBorder = ArcanumGuiTheme.BorderSilver.WithAlpha(isHover ? 0.3 : 0.15);

                PlayerProfileDrawing.DrawCardBackground(ctx, x + scaledPad, rowY, rowW, cardH, scaled(4), rowBg, rowBorder, isHover, isPressed);

                // Posición
                string rankStr = entry.Rank <= 3 ? L("brinevan:leader-rank-" + entry.Rank) : entry.Rank.ToString();
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(13));
                var rankColor = entry.Rank switch
                {
                    1 => new RGBA(0.95, 0.82, 0.45, 1),
                    2 => new RGBA(0.8, 0.8, 0.82, 0.9),
                    3 => new RGBA(0.8, 0.55, 0.35, 0.9),
                    _ => new RGBA(0.6, 0.57, 0.53, 0.8),
                };
                ctx.SetSourceRGBA(rankColor.R, rankColor.G, rankColor.B, rankColor.A);
                ctx.MoveTo(x + scaledPad + scaled(DialogTopMargin), rowY + cardH / 2 + scaled(4));
                ctx.ShowText(rankStr);

                // Nombre
                double nameX = x + scaledPad + scaled(50);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(12));
                ctx.SetSourceRGBA(isLocal ? 0.95 : 0.88, isLocal ? 0.92 : 0.85, isLocal ? 0.7 : 0.8, 1);
                string pname = entry.PlayerName ?? "???";
                // The name is truncated to leave 120 scaled units for the rank column and the
                // score.
                double maxNameW = rowW - scaled(120);
                string truncName = TruncateText(ctx, pname, maxNameW);
                ctx.MoveTo(nameX, rowY + cardH / 2 + scaled(4));
                ctx.ShowText(truncName);

                // Online dot — inmediatamente después del nombre.
                double dotR = scaled(3);
                // The dot follows the truncated name, measured while the name's font is still
                // selected.
                double dotX = nameX + GetTextWidth(ctx, truncName) + scaled(8);
                double dotY = rowY + cardH / 2;
                if (entry.IsOnline)
                    ctx.SetSourceRGBA(0.3, 0.8, 0.3, 0.85);
                else
                    ctx.SetSourceRGBA(0.45, 0.45, 0.45, 0.5);
                ctx.Arc(dotX, dotY, dotR, 0, 2 * Math.PI);
                ctx.Fill();

                // Valor
                // Bosses: se muestran Score y SecondaryScore.
                string scoreStr = _leaderCategory == "bosses"
                    ? LocalizationUtils.GetSafe("brinevan:leader-bosses-score", ((int)entry.Score).ToString(), ((int)entry.SecondaryScore).ToString())
                    : FormatLeaderScore(_leaderCategory, entry.Score);
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(scaled(13));
                ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
                // The score is right-aligned by measuring its width before drawing it.
                double normW = GetTextWidth(ctx, scoreStr);
                ctx.MoveTo(x + scaledPad + rowW - scaled(DialogTopMargin) - normW, rowY + cardH / 2 + scaled(4));
                ctx.ShowText(scoreStr);

                rowY += rowH;
            }

            ctx.Restore();

            // Scrollbar a la derecha de la lista
            if (totalH > scrollAreaH)
            {
                double barX = x + w - scaledPad - scrollBarW;
                bool isHover = IsHovering(barX, contentStartY, scrollBarW, scrollAreaH);
                DrawScrollbar(ctx, barX, contentStartY, scrollBarW, scrollAreaH,
                    scroll, totalH, scrollAreaH, isHover, rowH, "leader");
            }
        }

        /// <summary>
        /// Returns true when another opened Dialog-type GUI with a higher DrawOrder contains the
        /// point within its composer's absolute outer bounds, edges inclusive. This dialog itself,
        /// other dialog types and GUIs without a composer are skipped.
        /// </summary>
        private bool PointerOverDialogAbove(int mx, int my)
        {
            foreach (var gui in capi.Gui.OpenedGuis)
            {
                if (gui == this || gui.DialogType != EnumDialogType.Dialog || gui.DrawOrder <= DrawOrder) continue;
                var b = gui.SingleComposer?.Bounds;
                if (b == null) continue;
                if (mx >= b.absX && mx <= b.absX + b.OuterWidth && my >= b.absY && my <= b.absY + b.OuterHeight) return true;
            }
            return false;
        }
    }
}
