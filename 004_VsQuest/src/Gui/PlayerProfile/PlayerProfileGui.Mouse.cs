/*
 * Routes mouse input for the player profile dialog. A left press is tested against interactive
 * regions in a fixed priority order: the vertical scrollbar, the horizontal scrollbar, the
 * notification gear, the settings sidebar, the leaderboard link and the sidebar tabs. If the press
 * falls inside the content rectangle, it is then tested against the controls of the current tab,
 * while right presses go to a handler that acts only on the rune tab. Hit tests read bounds kept
 * in fields shared with the rest of the class. A scrollbar press records a grab offset that the
 * drag helpers use to turn the pointer position back into each tab's own scroll unit, and
 * OnMouseUp ends the drag. Handlers that change the player's own data return early while another
 * player's profile is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Achievements;

namespace VsQuest.Gui.PlayerProfile
{
    /// <summary>
    /// PlayerProfileGui — MOUSE INTERACTION PARTIAL.
    ///
    /// Contains:
    ///   - OnMouseDown        — main input dispatcher; walks all interactive regions
    ///                          (gear → sidebar → leaders link → tabs → content clicks)
    ///                          and fires the appropriate tab-specific handler.
    ///   - OnMouseUp          — releases tracked press state.
    ///   - Scrollbar drag     — GetCurrentScrollOffsetPx, ApplyScrollbarDrag,
    ///                          GetCurrentHorizontalScrollOffsetPx, ApplyHorizontalScrollbarDrag
    ///   - Seal helpers       — GetSealCollections, HitTestSealGrid,
    ///                          GetSealAchievementIds
    ///   - Filter hit tests   — HitTestAchievementFilterButton, HitTestRuneFilterButton
    ///
    /// Tab-specific click flows (achievement claim, rune equip, seal detail,
    /// quest filter, leader entry) are handled inside OnMouseDown.
    /// </summary>
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Each branch that acts returns at once, so only the first region hit in this order
        /// handles the press. Many of these returns also skip base.OnMouseDown, which is reached
        /// only when no tab-specific control consumed the click.
        /// </summary>
        public override void OnMouseDown(MouseEvent args)
        {
        if (!IsOpened()) return;

        // If a widget in a higher Z-order panel (player inventory docked to
        // the left, any dialog above, etc.) is under the cursor, skip
        // handling so we don't accidentally steal the click.
        if (PointerOverDialogAbove(args.X, args.Y)) return;

        if (args.Button == EnumMouseButton.Right)
        {
            HandleRightClick(args);
            return;
        }
        if (args.Button != EnumMouseButton.Left) return;

        // Press state is recorded before any hit test, so OnMouseUp can clear it even when the
        // press lands on nothing.
        _mousePressed = true;
        _pressedButton = args.Button;
        RequestRedraw();

        // With no background bounds, nothing has been laid out yet and no region can be
        // hit-tested.
        if (_bgBounds == null) return;

        var (localX, localY) = GetRelativeMouse(args.X, args.Y);

        // Scroll-bar drag start.
        var sb = _scrollBarBounds;
        // A null contentType means no vertical scrollbar is registered. A zero barW means it has
        // no width to hit.
        if (sb.contentType != null && sb.barW > 0
            && localX >= sb.barX && localX <= sb.barX + sb.barW
            && localY >= sb.barY && localY <= sb.barY + sb.barH)
        {
            _draggingScrollbar = true;
            // Example: viewSize 200 and contentSize 800 give ratio 0.25. With barH 400 the thumb
            // is 100 px tall, floored at scaled(20). maxScroll is 600, and an offset of 300 gives
            // fraction 0.5, so the thumb top sits 150 px below barY.
            double thumbRatio   = Math.Min(1, Math.Max(0, sb.viewSize / sb.contentSize));
            double thumbH       = Math.Max(GuiElement.scaled(20), sb.barH * thumbRatio);
            double maxScroll    = Math.Max(0, sb.contentSize - sb.viewSize);
            double curOffset    = GetCurrentScrollOffsetPx();
            double curFraction  = maxScroll > 0 ? Math.Min(1, Math.Max(0, curOffset / maxScroll)) : 0;
            double thumbY       = sb.barY + (sb.barH - thumbH) * curFraction;
            // Click on the thumb: anchor at click point. Click on the
            // track: anchor at thumb centre (legacy jump-to).
            if (localY >= thumbY && localY <= thumbY + thumbH) _scrollThumbGrabOffset = localY - thumbY;
            else _scrollThumbGrabOffset = thumbH / 2d;
            // Applying the drag immediately makes a track click jump so that the thumb centre
            // lands on the cursor. A thumb click recomputes roughly the current offset.
            ApplyScrollbarDrag(localY);
            return;
        }

        // Horizontal scroll-bar drag start.
        var hsb = _horizontalScrollBarBounds;
        if (hsb.contentType != null && hsb.barW > 0
            && localX >= hsb.barX && localX <= hsb.barX + hsb.barW
            && localY >= hsb.barY && localY <= hsb.barY + hsb.barH)
        {
            // This mirrors the vertical case along the X axis, using its own grab offset field so
            // the two drags never share state.
            _draggingHorizontalScrollbar = true;
            double thumbRatio   = Math.Min(1, Math.Max(0, hsb.viewSize / hsb.contentSize));
            double thumbW       = Math.Max(GuiElement.scaled(20), hsb.barW * thumbRatio);
            double maxScroll    = Math.Max(0, hsb.contentSize - hsb.viewSize);
            double curOffset    = GetCurrentHorizontalScrollOffsetPx();
            double curFraction  = maxScroll > 0 ? Math.Min(1, Math.Max(0, curOffset / maxScroll)) : 0;
            double thumbX       = hsb.barX + (hsb.barW - thumbW) * curFraction;
            if (localX >= thumbX && localX <= thumbX + thumbW) _hScrollThumbGrabOffset = localX - thumbX;
            else _hScrollThumbGrabOffset = thumbW / 2d;
            ApplyHorizontalScrollbarDrag(localX);
            return;
        }

        // Notify gear toggles the notification dropdown.
        if (HitNotifyGear(localX, localY))
        {
            capi.Gui.PlaySound("menubutton_press", false, 1);
            SetNotifyOpen(!_notifyOpen);
            args.Handled = true;
            return;
        }

        // Settings sidebar clicks.
        if (HandleSettingsSidebarClick(localX, localY))
        {
            args.Handled = true;
            return;
        }
        // The settings sidebar has already had its chance above. While the dropdown is open, any
        // other press in the sidebar column below its top edge is swallowed instead of falling
        // through to the tab buttons.
        if (_notifyOpen
            && localX >= sidebarDrawX && localX <= sidebarDrawX + sidebarDrawW
            && localY >= sidebarDrawY) return;

        // Leaderboards box link.
        if (IsTabVisible(6)
            && _leadersBtnW > 0
            && localX >= _leadersBtnX && localX <= _leadersBtnX + _leadersBtnW
            && localY >= _leadersBtnY && localY <= _leadersBtnY + _leadersBtnH)
        {
            capi.Gui.PlaySound("menubutton_press", false, 1);
            SetNotifyOpen(false);
            // On someone else's profile the leaderboard link goes back to tab 0 rather than
            // opening the leaderboard tab.
            if (IsViewingOtherProfile) { OpenToTab(0); }
            else OnTabClicked(6);
            return;
        }

        // Sidebar tab clicks.
        if (localX >= sidebarDrawX && localX <= sidebarDrawX + sidebarDrawW
            && localY >= sidebarDrawY && localY <= sidebarDrawY + sidebarDrawH)
        {
            foreach (var (x, y, w, h, tabIdx) in _sidebarTabBounds)
            {
                if (localX >= x && localX <= x + w && localY >= y && localY <= y + h)
                {
                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    SetNotifyOpen(false);
                    OnTabClicked(tabIdx);
                    return;
                }
            }
        }

        // From here on, cx/cy are relative to the content rectangle's origin. Presses outside that
        // rectangle end here without reaching base.OnMouseDown.
        double cx = localX - contentDrawX;
        double cy = localY - contentDrawY;
        if (cx < 0 || cy < 0 || cx > contentDrawW || cy > contentDrawH) return;

        // Notify bell dropdown overlay (drawn above tabs) — consume every click
        // while open.
        if (_notifyOpen)
        {
            // The open dropdown takes every content click, even an unhandled one, so nothing
            // underneath reacts.
            if (HandleNotifyClick(localX, localY)) args.Handled = true;
            return;
        }

        // ---- Overview card click ----
        if (curTab == 0)
        {
            // Card bounds are stored in dialog-local coordinates, so contentDrawX/Y are subtracted
            // to compare them with cx/cy. Only indices present in both lists are considered.
            for (int i = 0; i < _cardBounds.Count && i < _overviewCardTabs.Count; i++)
            {
                var (bx, by, bw, bh) = _cardBounds[i];
                if (cx >= bx - contentDrawX && cx <= bx - contentDrawX + bw
                    && cy >= by - contentDrawY && cy <= by - contentDrawY + bh)
                {
                    int dest = _overviewCardTabs[i];
                    // A destination outside 0..TotalTabCount-1 still consumes the click but
                    // changes no tab.
                    if (dest >= 0 && dest < TotalTabCount)
                    {
                        capi.Gui.PlaySound("menubutton_press", false, 1);
                        OnTabClicked(dest);
                    }
                    return;
                }
            }

            // Showcase slot remove (own profile only).
            int slotIdx = HitTestShowcaseSlot(cx, cy);
            if (slotIdx >= 0)
            {
                if (IsViewingOtherProfile) return;
                capi.Gui.PlaySound("menubutton_press", false, 1);
                var sys = capi.ModLoader.GetModSystem<AchievementSystem>(true);
                if (sys != null)
                {
                    // The showcase is copied, edited and sent as a whole list. The local copy is
                    // not changed here, so the displayed state updates only after the server's
                    // reply.
                    var list = sys.ClientShowcase.ToList();
                    if (slotIdx < list.Count) { list.RemoveAt(slotIdx); SendShowcaseUpdate(list); }
                }
                return;
            }
        }

        // ---- Achievements tab ----
        if (curTab == 4)
        {
            int filterIdx = HitTestAchievementFilterButton(cx, cy);
            if (filterIdx >= 0)
            {
                capi.Gui.PlaySound("menubutton_press", false, 1);
                // The button index is cast straight to the enum, so the order of the filter
                // buttons must match the AchievementFilterMode values.
                _achievementFilterMode = (AchievementFilterMode)filterIdx;
                // Changing the filter marks the projection dirty and scrolls back to the top, so
                // the old offset never points past the new, shorter list.
                _achProjectionDirty = true;
                _achScrollOffset = 0;
                RequestRedraw();
                return;
            }

            if (_cachedAchDisplay != null)
            {
                for (int i = 0; i < _cardBounds.Count; i++)
                {
                    var (bx, by, bw, bh) = _cardBounds[i];
                    // The showcase toggle is a square of ±scaled(10) around a point scaled(24) in
                    // from the card's right edge, at its vertical centre.
                    double showcaseBx = bx + bw - GuiElement.scaled(24);
                    double showcaseBy = by + bh / 2;
                    if (localX >= showcaseBx - GuiElement.scaled(10) && localX <= showcaseBx + GuiElement.scaled(10)
                        && localY >= showcaseBy - GuiElement.scaled(10) && localY <= showcaseBy + GuiElement.scaled(10))
                    {
                        if (IsViewingOtherProfile) return;
                        // Cards are laid out starting one entry above the first fully visible one,
                        // so card i maps to entry floor(offset/AchEntryH) - 1 + i, clamped at 0.
                        // Example: if AchEntryH were 100 and the offset 250, visibleStart is 1 and
                        // card 0 is entry 1.
                        int visibleStart = (int)Math.Max(0, Math.Floor(_achScrollOffset / AchEntryH) - 1);
                        int absoluteIdx = visibleStart + i;
                        if (absoluteIdx >= 0 && absoluteIdx < _cachedAchDisplay.Count)
                        {
                            var entry = _cachedAchDisplay[absoluteIdx];
                            if (entry.isUnlocked)
                            {
                                capi.Gui.PlaySound("menubutton_press", false, 1);
                                var sys = capi.ModLoader.GetModSystem<AchievementSystem>(true);
                                if (sys != null)
                                {
                                    var list = sys.ClientShowcase.ToList();
                                    if (entry.isShowcased) { list.Remove(entry.id); }
                                    else { if (list.Count >= 3) list.RemoveAt(0); list.Add(entry.id); }
                                    SendShowcaseUpdate(list);
                                }
                                return;
                            }
                        }
                    }
                }

                for (int i = 0; i < _claimBtnBounds.Count; i++)
                {
                    // Claim buttons carry their absolute display index, so no scroll correction is
                    // needed here, unlike the showcase toggle above.
                    var (cbx, cby, cbw, cbh, achIdx) = _claimBtnBounds[i];
                    if (localX >= cbx && localX <= cbx + cbw && localY >= cby && localY <= cby + cbh)
                    {
                        if (IsViewingOtherProfile) return;
                        if (_cachedAchDisplay != null && achIdx >= 0 && achIdx < _cachedAchDisplay.Count)
                        {
                            var entry = _cachedAchDisplay[achIdx];
                            // A reward can be claimed only once it is unlocked, has rewards and
                            // has not yet been claimed. Otherwise the click is consumed without
                            // effect.
                            if (entry.isUnlocked && entry.hasRewards && !entry.rewardsClaimed)
                            {
                                capi.Gui.PlaySound(new AssetLocation("game:sounds/player/coin1"), false, 1);
                                var ch = capi.Network?.GetChannel("vsquest:ach");
                                // The coin sound has already played when a missing channel aborts
                                // the send.
                                if (ch == null) return;
                                ch.SendPacket(new ClaimRewardMsg { id = entry.id });
                            }
                        }
                        return;
                    }
                }
            }
        }

        if (curTab == 1 && TryClickBossFilter(cx, cy)) return;

        // ---- Quest tab filter ----
        if (curTab == 2)
        {
            int qFilter = HitTestQuestFilterButton(cx, cy);
            if (qFilter >= 0)
            {
                capi.Gui.PlaySound("menubutton_press", false, 1);
                _questFilterMode = (QuestFilterMode)qFilter;
                // Clearing the quest item cache forces it to be rebuilt under the new filter on
                // the next draw.
                _questItemsCache = null;
                _questScrollOffset = 0;
                RequestRedraw();
                return;
            }
        }

        // ---- Leaderboards tab ----
        if (curTab == 6)
        {
            // Category tab buttons.
            for (int i = 0; i < _leaderCategoryKeys.Length; i++)
            {
                double bx = _leaderCategoryBtnBounds[i, 0];
                double by = _leaderCategoryBtnBounds[i, 1];
                double bw = _leaderCategoryBtnBounds[i, 2];
                double bh = _leaderCategoryBtnBounds[i, 3];
                // A zero width marks a category button that was not laid out, so it cannot be hit.
                if (bw <= 0) continue;
                if (cx < bx || cx > bx + bw || cy < by || cy > by + bh) continue;
                // Clicking the already selected category does nothing, so it never triggers a
                // fresh data request.
                if (_leaderCategory == _leaderCategoryKeys[i]) return;
                capi.Gui.PlaySound("menubutton_press", false, 1);
                _leaderCategory = _leaderCategoryKeys[i];
                _leaderScrollOffset = 0;
                // Dropping the cached entries before requesting new data prevents rows from the
                // previous category from being clicked while the request is pending.
                _cachedLeaderEntries = null;
                RequestLeaderboardData();
                RequestRedraw();
                return;
            }

            // Row click -> view that player's profile.
            for (int i = 0; i < _cardBounds.Count; i++)
            {
                var (bx, by, bw, bh) = _cardBounds[i];
                if (cx >= bx - contentDrawX && cx <= bx - contentDrawX + bw
                    && cy >= by - contentDrawY && cy <= by - contentDrawY + bh)
                {
                    var entries = GetCachedLeaderEntries();
                    if (entries != null)
                    {
                        // This uses the same one-row look-back as the achievement list: card i
                        // maps to entry floor(_leaderScrollOffset / LeaderEntryH) - 1 + i, clamped
                        // at 0.
                        int visibleStart = (int)Math.Max(0, Math.Floor(_leaderScrollOffset / LeaderEntryH) - 1);
                        int absoluteIdx = visibleStart + i;
                        if (absoluteIdx >= 0 && absoluteIdx < entries.Count)
                        {
                            LeaderboardEntry clicked = entries[absoluteIdx];
                            // Entries without a player UID cannot be opened, but the click is
                            // still consumed.
                            if (!string.IsNullOrWhiteSpace(clicked.PlayerUID))
                            {
                                capi.Gui.PlaySound("menubutton_press", false, 1);
                                ViewPlayer(clicked.PlayerUID);
                            }
                        }
                    }
                    return;
                }
            }
        }

        // ---- Seals tab ----
        if (curTab == 3)
        {
            // Seal detail view: back button + equip button.
            if (_showingSealDetail)
            {
                // The back button is taken to be the top-left scaled(80) × scaled(30) corner of
                // the content area.
                if (localX < contentDrawX + GuiElement.scaled(80)
                    && localY < contentDrawY + GuiElement.scaled(30))
                {
                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    _showingSealDetail = false;
                    _selectedSealId = null;
                    RequestRedraw();
                    return;
                }

                // Title equip/unequip click (only for unlocked seal rewards).
                if (_sealEquipBtnW > 0
                    && localX >= _sealEquipBtnX && localX <= _sealEquipBtnX + _sealEquipBtnW
                    && localY >= _sealEquipBtnY && localY <= _sealEquipBtnY + _sealEquipBtnH
                    && !string.IsNullOrWhiteSpace(_sealEquipTitleId))
                {
                    if (IsViewingOtherProfile) return;
                    capi.Gui.PlaySound("menubutton_press", false, 1);

                    var titleEntry = _serverPacket?.Titles?.FirstOrDefault(t => t.Id == _sealEquipTitleId);
                    if (titleEntry != null && titleEntry.Unlocked)
                    {
                        // Toggle equip state: equipped titles are cleared, others equipped.
                        string optimisticId = titleEntry.Equipped ? null : titleEntry.Id;

                        // Send packet to server using the SHARED CORE 'playerprofile' channel
                        capi?.Network?.GetChannel("brinevan:playerprofile")
                            ?.SendPacket(new TitleEquipRequest { TitleId = optimisticId });
                    }
                    return;
                }
            }
            // Seal grid.
            else
            {
                // The hit index is used directly as an index into GetSealCollections, so the grid
                // must be drawn in that list's order.
                int sealHit = HitTestSealGrid(cx, cy);
                var catList = GetSealCollections();
                if (sealHit >= 0 && sealHit < catList.Count)
                {
                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    _selectedSealId = catList[sealHit].id;
                    _showingSealDetail = true;
                    // A newly opened detail view always starts at the top.
                    _sealDetailScrollOffset = 0;
                    RequestRedraw();
                    return;
                }
            }
        }

        // ---- Runes tab ----
        if (curTab == 5)
        {
            // Rune filter swatches.
            {
                RuneSystem rsD_align = GetRuneSystem();
                // Without the rune system no rune control can act, so the event goes straight to
                // the base handler.
                if (rsD_align == null) { base.OnMouseDown(args); return; }
                long clickNow = capi.World.ElapsedMilliseconds;
                int rfIdx = HitTestRuneFilterButton(cx, cy);
                if (rfIdx >= 0)
                {
                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    _runeFilterMode = (RuneFilterMode)rfIdx;
                    _runeScrollOffset = 0;
                    RequestRedraw();
                    return;
                }
                // Click debounce.
                if (clickNow - _lastRuneClickMs < 400) return;
                _lastRuneClickMs = clickNow;

                // Slot unequip click: click an equipped slot to unequip that
                // rune (shardIdx == -1 is the core slot).
                for (int i = 0; i < _runeSlotBounds.Count; i++)
                {
                    var (sbx, sby, sbw, sbh, shardIdx) = _runeSlotBounds[i];
                    if (localX < sbx || localX > sbx + sbw || localY < sby || localY > sby + sbh) continue;
                    if (IsViewingOtherProfile) return;
                    var s = GetDisplayRuneState();
                    // Slot index -1 is the core slot. A shard slot counts as filled only when the
                    // array reaches that index and holds a non-blank id.
                    bool hasSomething = (shardIdx == -1)
                        ? !string.IsNullOrWhiteSpace(s?.EquippedCore)
                        : (s?.EquippedShards != null && s.EquippedShards.Length > shardIdx && !string.IsNullOrWhiteSpace(s.EquippedShards[shardIdx]));
                    if (!hasSomething) return;
                    if (shardIdx == -1)
                    {
                        // Unequipping the core is blocked while the equip cooldown runs, unless
                        // the equipped core's definition sets NoEquipCooldown. Shard slots are
                        // never gated here.
                        if (!(rsD_align.Registry != null
                            && rsD_align.Registry.TryGetValue(s.EquippedCore, out RuneDef eqOnDef)
                            && (eqOnDef?.NoEquipCooldown ?? false)))
                        {
                            // Runes flagged NoEquipCooldown bypass the cooldown gate.
                            if (GetActualRuneEquipCooldown() > 0) return;
                        }
                    }
                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    rsD_align.RequestUnequipRune(shardIdx);
                    return;
                }

                // Click a rune card in the grid: toggle equipped on / unequip.
                // Shard click installs into the next free slot index.
                for (int i = 0; i < _runeCardBounds.Count; i++)
                {
                    var (cbx, cby, cbw, cbh, runeId) = _runeCardBounds[i];
                    if (localX < cbx || localX > cbx + cbw || localY < cby || localY > cby + cbh) continue;
                    if (IsViewingOtherProfile) return;
                    var s = GetDisplayRuneState();
                    var reg = rsD_align.Registry;
                    // A click on a card whose rune id is missing from the registry, or before any
                    // rune state exists, does nothing.
                    if (s == null || reg == null || !reg.TryGetValue(runeId, out RuneDef def)) return;
                    bool owned = RuneProgressExtensions.IsOwned(s.Unlocked, runeId);
                    if (!owned) return;
                    if (def.Type == "core" && !def.NoEquipCooldown && GetActualRuneEquipCooldown() > 0) return;

                    capi.Gui.PlaySound("menubutton_press", false, 1);
                    if (IsRuneEquipped(s, def))
                    {
                        if (def.Type == "core") rsD_align.RequestUnequipRune(-1);
                        else
                        {
                            // Shard ids are compared case-insensitively, and only the first
                            // matching slot is unequipped.
                            for (int k = 0; k < s.EquippedShards.Length; k++)
                            {
                                if (string.Equals(s.EquippedShards[k], runeId, StringComparison.OrdinalIgnoreCase))
                                {
                                    rsD_align.RequestUnequipRune(k);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        int target = -1;
                        if (def.Type == "core")
                        {
                            target = -1;
                        }
                        else
                        {
                            int coreLvl = 0;
                            RuneDef sOnCore = null;
                            if (!string.IsNullOrWhiteSpace(s.EquippedCore) &&
                                reg.TryGetValue(s.EquippedCore, out sOnCore))
                                coreLvl = s.GetLevel(s.EquippedCore);
                            // The number of shard slots comes from the equipped core's definition
                            // and level when there is one. Otherwise it comes from the base rule
                            // at level 0.
                            int maxSlots = sOnCore != null
                                ? RuneSystem.GetMaxAspectSlotsForDef(sOnCore, coreLvl)
                                : RuneSystem.GetMaxAspectSlots(coreLvl);
                            target = FindEmptyShardSlot(s, maxSlots);
                        }
                        // For a core, target -1 means the core slot. For a shard, -1 means
                        // FindEmptyShardSlot found no free slot, so no equip request is sent.
                        if (def.Type == "core" || target >= 0)
                            rsD_align.RequestEquipRune(runeId, target);
                    }
                    return;
                }
            }
        }

        // ---- Modded custom-tab dispatch ----
        if (curTab >= CustomTabBaseIndex)
        {
            // Custom tabs take indices from CustomTabBaseIndex upward. Their handler is called
            // late-bound with content-relative coordinates, the last server packet and this
            // dialog.
            ProfileTabProvider customProv = GetCustomTabProvider(curTab);
            if (customProv?.OnMouseDown != null)
            {
                try { customProv.OnMouseDown.DynamicInvoke(cx, cy, _serverPacket, this); }
                catch (Exception ex)
                {
                    // An exception from a provider's handler is logged with its tab id rather than
                    // thrown, so input handling still reaches base.OnMouseDown.
                    QuestLog.Warning("system/errors",
                        "[PlayerProfileGui] Error in custom tab OnMouseDown for '{0}': {1}", customProv.TabId, ex);
                }
            }
        }

        base.OnMouseDown(args);
    }

        /// <summary>
        /// Right presses never set _mousePressed or _pressedButton, so they cannot start or end a
        /// drag.
        /// </summary>
        private void HandleRightClick(MouseEvent args)
{
    // Right-click only does something on the RUNE tab (toggle ability HUD bar).
    if (curTab != 5) return;
    if (IsViewingOtherProfile) return;
    if (_bgBounds == null) return;
    var (rx, ry) = GetRelativeMouse(args.X, args.Y);
    double cx = rx - contentDrawX;
    double cy = ry - contentDrawY;
    if (cx < 0 || cy < 0 || cx > contentDrawW || cy > contentDrawH) return;

    // Ability bounds are compared in dialog-local coordinates (rx, ry). The content-relative cx/cy
    // serve only to reject presses outside the content area.
    foreach (var (bx, by, bw, bh, hudElementPath, _, _, _, _) in _runeAbilityBounds)
    {
        if (rx < bx || rx > bx + bw || ry < by || ry > by + bh) continue;
        var hs = GetHudSettings();
        if (hs == null) return;
        // The hidden flag is toggled in the HUD settings, and the rune ability HUD is then
        // refreshed so the change shows at once.
        bool hidden = hs.ToggleRuneAbilityHidden(hudElementPath);
        var abilitySys = capi.ModLoader.GetModSystem<RuneAbilitySystem>(true);
        abilitySys?.RefreshRuneHud();
        capi.Gui.PlaySound("menubutton_press", false, 1);
        RequestRedraw();
        args.Handled = true;
        return;
    }
}

        public override void OnMouseUp(MouseEvent args)
        {
            // Only releasing the button that started the press ends it. Drags in either direction
            // stop together.
            if (args.Button == _pressedButton)
            {
                _mousePressed = false;
                _pressedButton = EnumMouseButton.None;
                _draggingScrollbar = false;
                _draggingHorizontalScrollbar = false;
                RequestRedraw();
            }

            base.OnMouseUp(args);
        }

        /// <summary>
        /// Each tab keeps its scroll offset in its own unit. Boss is scaled by 64, seal and seal
        /// detail by the bar's rowH, and the rest are already pixels. This converts all of them to
        /// pixels for the thumb math.
        /// </summary>
        private double GetCurrentScrollOffsetPx()
        {
            var sb = _scrollBarBounds;
            if (sb.contentType == null) return 0;
            return sb.contentType switch
            {
                "boss"      => _bossScrollOffset * 64d,
                "quest"     => _questScrollOffset,
                "seal"      => _sealScrollOffset * sb.rowH,
                "sealdetail"=> _sealDetailScrollOffset * sb.rowH,
                "ach"       => _achScrollOffset,
                "rune"      => _runeScrollOffset,
                "leader"    => _leaderScrollOffset,
                _           => 0,
            };
        }

        private void ApplyScrollbarDrag(double mouseY)
        {
            var sb = _scrollBarBounds;
            if (sb.contentType == null || sb.barW <= 0) return;
            double thumbRatio  = Math.Min(1, Math.Max(0, sb.viewSize / sb.contentSize));
            double thumbH      = Math.Max(GuiElement.scaled(20), sb.barH * thumbRatio);
            // trackH is the distance the thumb top can travel. When the thumb fills the bar it is
            // zero, and the fraction is forced to 0.
            double trackH      = sb.barH - thumbH;
            // Anchor: keep the grabbed point visually under the cursor.
            // thumb-top relative to track origin = mouseY - sb.barY - grabOffset.
            double thumbTopRel = mouseY - _scrollThumbGrabOffset;
            double fraction    = trackH > 0 ? Math.Min(1, Math.Max(0, (thumbTopRel - sb.barY) / trackH)) : 0;
            double maxScroll   = Math.Max(0, sb.contentSize - sb.viewSize);
            double newOffsetPx = fraction * maxScroll;

            switch (sb.contentType)
            {
                case "boss":
                    // Row-based offsets are rounded back to whole units, so the thumb moves in
                    // steps of one unit of content.
                    _bossScrollOffset = (int)Math.Round(newOffsetPx / 64d);
                    break;
                case "quest":
                    _questScrollOffset = newOffsetPx;
                    break;
                case "seal":
                    _sealScrollOffset = (int)Math.Round(newOffsetPx / sb.rowH);
                    break;
                case "sealdetail":
                    _sealDetailScrollOffset = (int)Math.Round(newOffsetPx / sb.rowH);
                    break;
                case "ach":
                    // Pixel-based int offsets truncate, while the quest offset keeps its
                    // fractional pixels.
                    _achScrollOffset = (int)newOffsetPx;
                    break;
                case "rune":
                    _runeScrollOffset = (int)newOffsetPx;
                    break;
                case "leader":
                    _leaderScrollOffset = (int)newOffsetPx;
                    break;
            }
            RequestRedraw();
        }

        private double GetCurrentHorizontalScrollOffsetPx()
        {
            var sb = _horizontalScrollBarBounds;
            if (sb.contentType == null) return 0;
            // Only the seal grid has a horizontal scrollbar. It shares _sealScrollOffset with the
            // vertical mapping, measured in units of rowH.
            return sb.contentType switch
            {
                "seal" => _sealScrollOffset * sb.rowH,
                _      => 0
            };
        }

        private void ApplyHorizontalScrollbarDrag(double mouseX)
        {
            var sb = _horizontalScrollBarBounds;
            if (sb.contentType == null || sb.barW <= 0) return;
            double thumbRatio  = Math.Min(1, Math.Max(0, sb.viewSize / sb.contentSize));
            double thumbW      = Math.Max(GuiElement.scaled(20), sb.barW * thumbRatio);
            double trackW      = sb.barW - thumbW;
            // This uses the same anchored-thumb math as the vertical drag along X. Example: barX
            // 0, trackW 200, mouseX 120 and grab offset 20 give fraction 0.5.
            double thumbLeftRel = mouseX - _hScrollThumbGrabOffset;
            double fraction    = trackW > 0 ? Math.Min(1, Math.Max(0, (thumbLeftRel - sb.barX) / trackW)) : 0;
            double maxScroll   = Math.Max(0, sb.contentSize - sb.viewSize);
            double newOffsetPx = fraction * maxScroll;

            switch (sb.contentType)
            {
                case "seal":
                    _sealScrollOffset = (int)Math.Round(newOffsetPx / sb.rowH);
                    break;
            }
            RequestRedraw();
        }

        // -------------------------------------------------------------------
        // Seal tab helpers
        // -------------------------------------------------------------------

        private List<CollectionDto> GetSealCollections()
        {
            // The cache is returned as is once built. When the achievement system is missing, an
            // empty list is returned without being cached, so the next call tries again.
            if (_sealCollectionsCache != null) return _sealCollectionsCache;
            var achSys = capi.ModLoader.GetModSystem<AchievementSystem>(true);
            if (achSys == null) return new List<CollectionDto>();
            var unlockedMap = GetDisplayUnlocked(achSys);

            // Seal collections are ordered by the number of their achievements unlocked in the
            // displayed profile, most first, then by sortOrder, then by id case-insensitively. A
            // collection with a null achievement list counts as 0.
            _sealCollectionsCache = achSys.ClientCollections
                .Where(c => c.isSeal)
                .Select(c => (Collection: c, Done: (c.achievements != null ? c.achievements.Count(a => unlockedMap.TryGetValue(a, out bool u) && u) : 0)))
                .OrderByDescending(x => x.Done)
                .ThenBy(x => x.Collection.sortOrder)
                .ThenBy(x => x.Collection.id, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Collection)
                .ToList();
            return _sealCollectionsCache;
        }

        private int HitTestSealGrid(double localX, double localY)
        {
            for (int i = 0; i < _cardBounds.Count; i++)
            {
                var (bx, by, bw, bh) = _cardBounds[i];
                double cx = bx - contentDrawX;
                double cy = by - contentDrawY;
                // The result is the card index plus _sealScrollOffset, so it addresses the full
                // GetSealCollections list rather than the visible cards.
                if (localX >= cx && localX <= cx + bw && localY >= cy && localY <= cy + bh)
                    return _sealScrollOffset + i;
            }
            return -1;
        }

        private HashSet<string> GetSealAchievementIds()
        {
            var cats = GetSealCollections();
            // Ids from all seal collections are merged case-insensitively, so an achievement in
            // several seals appears once.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cats)
            {
                if (c.achievements == null) continue;
                foreach (var id in c.achievements) ids.Add(id);
            }
            return ids;
        }

        /// <summary>Hit test achievement filter swatch buttons. Returns index 0..3 or -1.</summary>
        private int HitTestAchievementFilterButton(double localX, double localY)
        {
            // There are four achievement filter buttons. A zero width skips a button that was not
            // laid out, and the first hit in index order wins.
            for (int i = 0; i < 4; i++)
            {
                double bx = _achievementFilterButtonBounds[i, 0];
                double by = _achievementFilterButtonBounds[i, 1];
                double bw = _achievementFilterButtonBounds[i, 2];
                double bh = _achievementFilterButtonBounds[i, 3];
                if (bw > 0 && localX >= bx && localX <= bx + bw && localY >= by && localY <= by + bh)
                    return i;
            }
            return -1;
        }

        /// <summary>Hit test rune filter swatch buttons. Returns index 0..2 or -1.</summary>
        private int HitTestRuneFilterButton(double localX, double localY)
        {
            // There are three rune filter buttons. The returned index is cast to RuneFilterMode by
            // the caller, so the button order must match the enum.
            for (int i = 0; i < 3; i++)
            {
                double bx = _runeFilterButtonBounds[i, 0];
                double by = _runeFilterButtonBounds[i, 1];
                double bw = _runeFilterButtonBounds[i, 2];
                double bh = _runeFilterButtonBounds[i, 3];
                if (bw > 0 && localX >= bx && localX <= bx + bw && localY >= by && localY <= by + bh)
                    return i;
            }
            return -1;
        }
    }
}
