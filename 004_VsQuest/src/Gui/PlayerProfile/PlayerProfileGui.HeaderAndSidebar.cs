/*
 * Builds and paints the player profile dialog's frame: the header card and the sidebar of tabs.
 * Recompose resets the custom tab list and the per-composition caches, disposes the previous
 * composers and lays out fixed bounds on a 760 by 540 body. It then builds three layered
 * composers: a static background with the header, a static sidebar, and a dynamic layer for the
 * content and its hover overlays. DrawHeader renders the avatar ring, the name, the title chip and
 * the date and status chips from _serverPacket. DrawSidebar stores its own draw rectangle and
 * rebuilds _sidebarTabBounds on every draw, so those recorded rectangles always match the most
 * recent paint.
 */
using System;
using System.Collections.Generic;
using Cairo;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;

namespace VsQuest.Gui.PlayerProfile
{
public partial class PlayerProfileGui : GuiDialog
{
    /// <summary>
    /// Can be called repeatedly, because each run disposes and removes the composers the previous
    /// run created before building new ones under the same keys.
    /// </summary>
    private void Recompose()
    {
        // The icon cache and the overview config are set up before any composer is built, so draws
        // that run during Compose below already see them.
        ImageIconCache.Init(capi);
        OverviewIconConfigLoader.Load(capi);

        // Nulling _customTabs forces EnsureCustomTabsLoaded to reload the list; the tab index is
        // then clamped, so a saved curTab of 9 with only 8 tabs falls back to tab 0.
        _customTabs = null;
        EnsureCustomTabsLoaded();
        if (curTab >= TotalTabCount) curTab = 0;

        // All of these caches hold values derived from the previous layout or language, so they
        // are emptied; marking synergy dirty makes its text be rebuilt on the next draw.
        _locCache.Clear();
        _textWidthCache.Clear();
        _sealCardTextCache.Clear();
        _cachedSortedRunes = null;
        _cachedRuneRegistry = null;
        _runeNameCache.Clear();
        _runeSystemRef = null;
        _runeCoreLabel = null;
        _runeShardLabel = null;
        _runeSynergyNoneText = null;
        _runeLockedText = null;
        _runeSynergyText = null;
        _runeSynergyDirty = true;

        // Each old composer is disposed and its key removed so the new ones replace it rather than
        // sit beside it. The ContainsKey checks make the first call, when no keys exist yet, a
        // no-op.
        SingleComposer?.Dispose();
        Composers.Remove("single");
        (Composers.ContainsKey("profile-bg") ? Composers["profile-bg"] : null)?.Dispose();
        Composers.Remove("profile-bg");
        (Composers.ContainsKey("profile-sidebar") ? Composers["profile-sidebar"] : null)?.Dispose();
        Composers.Remove("profile-sidebar");

        // Layout is in unscaled units; with a sidebar of 200 and a pad of 12, contentW is 760 -
        // 200 - 24 = 536.
        double sidebarW = SidebarW;
        double headerH = HeaderH;
        double pad = ContentPad;
        double topMargin = DialogTopMargin;
        double dialogW = 760;
        double contentW = dialogW - sidebarW - 2 * pad;

        var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
        // The body is a fixed 540 high, and every height below is derived from that same constant,
        // so changing it means changing all of them.
        var bodyBg = ElementBounds.Fixed(0, 0, dialogW, 540).WithFixedPadding(GuiStyle.ElementToDialogPadding);
        // The sidebar starts just below the header band and fills the remaining body height.
        var sidebarBounds = ElementBounds.Fixed(0, headerH, sidebarW, 540 - headerH).WithParent(bodyBg);
        var headerTitleBg = ElementBounds.Fixed(0, topMargin, sidebarW, headerH - topMargin).WithParent(bodyBg);
        var headerContentBg = ElementBounds.Fixed(sidebarW + pad, topMargin, contentW, headerH).WithParent(bodyBg);
        // The content area sits right of the sidebar, below the header, the top margin and one
        // pad, and takes the rest of the height.
        var contentBg = ElementBounds.Fixed(sidebarW + pad, headerH + topMargin + pad, contentW, 540 - headerH - topMargin - pad).WithParent(bodyBg);

        // These offsets repeat contentBg's origin in unscaled units so other code can map
        // positions into the content area.
        _contentOffsetX = sidebarW + pad;
        _contentOffsetY = headerH + topMargin + pad;

        // Each hover draw gets its own bounds object, but all of them cover exactly the contentBg
        // area.
        var overviewSubTabRects = new ElementBounds[3];
        for (int i = 0; i < overviewSubTabRects.Length; i++)
        {
            overviewSubTabRects[i] = ElementBounds.Fixed(sidebarW + pad, headerH + topMargin + pad, contentW, 540 - headerH - topMargin - pad);
            overviewSubTabRects[i].WithParent(bodyBg);
        }

        // Despite the array names, the three overviewSubTabRects carry the seal-hover draws and
        // these six carry the overview-hover draws.
        var runesSubTabRects = new ElementBounds[6];
        for (int i = 0; i < runesSubTabRects.Length; i++)
        {
            runesSubTabRects[i] = ElementBounds.Fixed(sidebarW + pad, headerH + topMargin + pad, contentW, 540 - headerH - topMargin - pad);
            runesSubTabRects[i].WithParent(bodyBg);
        }

        // The background layer holds the themed panel, the title bar wired to OnCloseRequested and
        // the header; as a static draw, the header is painted when this composer is composed.
        Composers["profile-bg"] = capi.Gui
            .CreateCompo("profile-bg", dialogBounds)
            .AddArcanumDialogBackground(bodyBg, true, true)
            .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:profile-gui-title"), OnCloseRequested)
            .BeginChildElements(bodyBg)
                .AddStaticCustomDraw(headerContentBg, OnDrawHeader)
            .EndChildElements()
            .Compose();

        // The sidebar and the notify gear live in their own static composer, separate from the
        // background and the dynamic content.
        Composers["profile-sidebar"] = capi.Gui
            .CreateCompo("profile-sidebar", dialogBounds)
            .BeginChildElements(bodyBg)
                .AddStaticCustomDraw(sidebarBounds, OnDrawSidebar)
                .AddStaticCustomDraw(headerTitleBg, OnDrawNotifyGear)
            .EndChildElements()
            .Compose();

        // Dynamic draws are keyed so each can be redrawn by key; those added later paint over
        // earlier ones, which puts tooltips and hover layers above the content.
        SingleComposer = capi.Gui
            .CreateCompo("PlayerProfileDialog-", dialogBounds)
            .BeginChildElements(bodyBg)
                .AddDynamicCustomDraw(contentBg, OnDrawContent, ContentDrawKey)
                .AddDynamicCustomDraw(contentBg, OnDrawCustomTabTooltip, "custom-tab-tooltip")
                .AddDynamicCustomDraw(overviewSubTabRects[0], OnDrawSealHover0, "seal-hover-0")
                .AddDynamicCustomDraw(overviewSubTabRects[1], OnDrawSealHover1, "seal-hover-1")
                .AddDynamicCustomDraw(overviewSubTabRects[2], OnDrawSealHover2, "seal-hover-2")
                .AddDynamicCustomDraw(runesSubTabRects[0],    OnDrawOverviewHover0, "overview-hover-0")
                .AddDynamicCustomDraw(runesSubTabRects[1],    OnDrawOverviewHover1, "overview-hover-1")
                .AddDynamicCustomDraw(runesSubTabRects[2],    OnDrawOverviewHover2, "overview-hover-2")
                .AddDynamicCustomDraw(runesSubTabRects[3],    OnDrawOverviewHover3, "overview-hover-3")
                .AddDynamicCustomDraw(runesSubTabRects[4],    OnDrawOverviewHover4, "overview-hover-4")
                .AddDynamicCustomDraw(runesSubTabRects[5],    OnDrawOverviewHover5, "overview-hover-5")
            .EndChildElements()
            .Compose();

        // The body bounds are kept, and hover warmup is queued only after all three composers
        // exist.
        _bgBounds = bodyBg;
        QueueProfileHoverWarmup();
    }

    private void DrawHeader(Context ctx, ElementBounds b)
    {
        double x = b.drawX, y = b.drawY;
        double w = b.OuterWidth, h = b.OuterHeight;
        // One corner radius, 8 scaled, is shared by the card fill, the highlight and the glow clip
        // so their edges match.
        double r = GuiElement.scaled(8);

        ArcanumGuiTheme.DrawCardBackground(ctx, x, y, w, h, r,
            new RGBA(0.14, 0.12, 0.1, 0.4),
            new RGBA(0.10, 0.09, 0.08, 0.45),
            ArcanumGuiTheme.BorderShadow.WithAlpha(0.4),
            GuiElement.scaled(1));
        ArcanumGuiTheme.DrawInnerHighlight(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r, 0.04);

        // Ornaments sit 6 scaled in from each corner; the first flag is true for the right-side
        // corners and the second for the bottom ones.
        double cornerInsetOrn = GuiElement.scaled(DialogTopMargin);
        PlayerProfileDrawing.DrawCornerOrnament(ctx, x + GuiElement.scaled(6), y + GuiElement.scaled(6),
            cornerInsetOrn, false, false);
        PlayerProfileDrawing.DrawCornerOrnament(ctx, x + w - GuiElement.scaled(6) - cornerInsetOrn, y + GuiElement.scaled(6),
            cornerInsetOrn, true, false);
        PlayerProfileDrawing.DrawCornerOrnament(ctx, x + GuiElement.scaled(6), y + h - GuiElement.scaled(6) - cornerInsetOrn,
            cornerInsetOrn, false, true);
        PlayerProfileDrawing.DrawCornerOrnament(ctx, x + w - GuiElement.scaled(6) - cornerInsetOrn, y + h - GuiElement.scaled(6) - cornerInsetOrn,
            cornerInsetOrn, true, true);

        // Name fallback chain: the packet's name if it is not blank, else the local player's name,
        // else "???".
        string playerName = string.IsNullOrWhiteSpace(_serverPacket?.PlayerName)
            ? capi.World.Player?.PlayerName ?? "???"
            : _serverPacket.PlayerName;

        // The equipped title color tints the ring, the glow, the points text and the title chip;
        // when parsing yields null the theme accent is used.
        var titleClr = RGBA.ParseHexColor(_serverPacket?.EquippedTitleColor) ?? ArcanumGuiTheme.Accent;
        var avatarRingStroke = titleClr.WithAlpha(0.5);
        var avatarRingGlow = titleClr.WithAlpha(0.35);

        // A radial glow centered on the avatar fades from 0.12 alpha to 0 over 52 scaled units.
        // The clip to the rounded card stops it spilling past the corners, and Save/Restore
        // removes that clip afterwards.
        using (var glow = new RadialGradient(
            x + GuiElement.scaled(46), y + h / 2.0, 0,
            x + GuiElement.scaled(46), y + h / 2.0, GuiElement.scaled(52)))
        {
            glow.AddColorStop(0, new Cairo.Color(titleClr.R, titleClr.G, titleClr.B, 0.12));
            glow.AddColorStop(1, new Cairo.Color(titleClr.R, titleClr.G, titleClr.B, 0));
            ctx.Save();
            ArcanumGuiTheme.RoundedRectPath(ctx, x, y, w, h, r);
            ctx.Clip();
            ctx.SetSource(glow);
            ctx.Paint();
            ctx.Restore();
        }

        // Avatar center: x + 18 + 28 scaled, i.e. x + 46 scaled, the same point the glow is
        // centered on.
        double avatarR = GuiElement.scaled(28);
        double cx = x + GuiElement.scaled(18) + avatarR;
        double cy = y + h / 2.0;

        // The translucent outer ring (radius avatarR + 3, 3.5 wide) is stroked first so the avatar
        // disk drawn next covers its inner edge.
        double ringStrokeW = GuiElement.scaled(3.5);
        double ringRadius = avatarR + GuiElement.scaled(3);
        ctx.Arc(cx, cy, ringRadius, 0, Math.PI * 2);
        ctx.SetSourceRGBA(avatarRingGlow.R, avatarRingGlow.G, avatarRingGlow.B, avatarRingGlow.A);
        ctx.LineWidth = ringStrokeW;
        ctx.Stroke();

        // FillPreserve keeps the circle path alive so the same circle can be stroked with the ring
        // color right after filling.
        ctx.Arc(cx, cy, avatarR, 0, Math.PI * 2);
        ctx.SetSourceRGBA(0.12, 0.09, 0.05, 0.9);
        ctx.FillPreserve();
        ctx.SetSourceRGBA(avatarRingStroke.R, avatarRingStroke.G, avatarRingStroke.B, avatarRingStroke.A);
        ctx.LineWidth = GuiElement.scaled(2);
        ctx.Stroke();

        // Achievement points are centered horizontally in the avatar using the measured width;
        // with no packet they read 0. The +6 baseline offset roughly centers the digits
        // vertically.
        int achievementPts = _serverPacket?.AchievementPoints ?? 0;
        string apText = achievementPts.ToString();
        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(ContentPad));
        ctx.SetSourceRGBA(titleClr.R, titleClr.G, titleClr.B, 1);
        double apW = GetTextWidth(ctx, apText);
        ctx.MoveTo(cx - apW / 2, cy + GuiElement.scaled(6));
        ctx.ShowText(apText);

        // The name starts 20 scaled right of the avatar, with its baseline 8 scaled above the
        // card's vertical middle.
        double textX = cx + avatarR + GuiElement.scaled(20);
        double textY = y + h / 2.0 - GuiElement.scaled(8);

        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
        ctx.SetFontSize(GuiElement.scaled(22));
        ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1);
        ctx.MoveTo(textX, textY);
        ctx.ShowText(playerName);

        double chipY = textY + GuiElement.scaled(10);
        if (ProfileCfg.ShowPlayerTitleChip)
        {
            // The title key is localized; a missing or blank result falls back to the novice
            // subtitle, so the chip always shows some text.
            string titleKey = _serverPacket?.EquippedTitleText;
            string equippedTitle = !string.IsNullOrWhiteSpace(titleKey) ? L(titleKey) : "";
            if (string.IsNullOrWhiteSpace(equippedTitle))
                equippedTitle = L("brinevan:profile-subtitle-novice");

            PlayerProfileDrawing.DrawChip(ctx, textX, chipY,
                new RGBA(0.25, 0.18, 0.08, 0.55),
                equippedTitle,
                titleClr,
                GuiElement.scaled(11),
                GuiElement.scaled(20));
            chipY += GuiElement.scaled(24);
        }

        // The right-hand date and status chips need server data, so nothing is drawn there without
        // a packet.
        if (_serverPacket != null)
        {
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(9));

            var chipBg     = new RGBA(0.40, 0.35, 0.25, 0.15);
            var chipText   = new RGBA(0.65, 0.62, 0.58, 0.8);
            double maxChipW = 0;
            string firstJoin = null, lastOnline = null;

            // A date chip appears only when enabled and its timestamp is positive. If localization
            // returns blank or the key itself, an English label is used.
            // DateTimeOffset.FromUnixTimeMilliseconds has a zero offset, so the date shown is the
            // UTC calendar date.
            if (ProfileCfg.ShowFirstJoinDate && _serverPacket.FirstJoinMs > 0)
            {
                string lbl = L("brinevan:profile-firstjoin");
                if (string.IsNullOrWhiteSpace(lbl) || lbl.Equals("brinevan:profile-firstjoin", StringComparison.OrdinalIgnoreCase))
                    lbl = "First join";
                var dt = DateTimeOffset.FromUnixTimeMilliseconds(_serverPacket.FirstJoinMs).DateTime;
                firstJoin = $"{lbl}: {dt:dd.MM.yyyy}";
                // The widest date chip plus padding sets maxChipW, so both date chips share one
                // left edge and end together near the right border.
                maxChipW = Math.Max(maxChipW, GetTextWidth(ctx, firstJoin) + GuiElement.scaled(ContentPad));
            }

            if (ProfileCfg.ShowLastOnlineDate && _serverPacket.LastOnlineMs > 0)
            {
                string lbl = L("brinevan:profile-lastonline");
                if (string.IsNullOrWhiteSpace(lbl) || lbl.Equals("brinevan:profile-lastonline", StringComparison.OrdinalIgnoreCase))
                    lbl = "Last online";
                var dt = DateTimeOffset.FromUnixTimeMilliseconds(_serverPacket.LastOnlineMs).DateTime;
                lastOnline = $"{lbl}: {dt:dd.MM.yyyy}";
                maxChipW = Math.Max(maxChipW, GetTextWidth(ctx, lastOnline) + GuiElement.scaled(ContentPad));
            }

            string onlineText = _serverPacket.IsOnline
                ? L("brinevan:profile-status-online")
                : L("brinevan:profile-status-offline");
            var onlineClr = _serverPacket.IsOnline
                ? new RGBA(0.35, 0.85, 0.35, 0.8)
                : new RGBA(0.55, 0.55, 0.55, 0.6);
            double onlineW = GetTextWidth(ctx, onlineText) + GuiElement.scaled(ContentPad);
            double onlineChipH = GuiElement.scaled(20);
            double chipGap = GuiElement.scaled(ContentPad);
            double stackGap = GuiElement.scaled(4);
            double chipH = GuiElement.scaled(ContentPad);

            // Stack height example: with both date chips it is 2 * chipH + stackGap, but never
            // less than the 20 scaled online chip; with no date chips it is just the online chip
            // height.
            int stackCount = (firstJoin != null ? 1 : 0) + (lastOnline != null ? 1 : 0);
            double stackH = Math.Max(onlineChipH, stackCount * chipH + (stackCount > 0 ? (stackCount - 1) * stackGap : 0));
            double stackY = y + h / 2.0 - stackH / 2;

            // If no date chip is shown, maxChipW stays 0 and rx is the right edge minus one gap,
            // so the online chip moves over to the right.
            double rx = x + w - chipGap - maxChipW;
            // yCur centers the date chips within stackH; when they are shorter than the online
            // chip, the leftover height is split above and below.
            double yCur = stackY + (stackH - (stackCount * chipH + (stackCount > 0 ? (stackCount - 1) * stackGap : 0))) / 2;

            if (firstJoin != null)
            {
                PlayerProfileDrawing.DrawChip(ctx, rx, yCur, chipBg, firstJoin, chipText, GuiElement.scaled(9), chipH);
                yCur += chipH + stackGap;
            }
            if (lastOnline != null)
            {
                PlayerProfileDrawing.DrawChip(ctx, rx, yCur, chipBg, lastOnline, chipText, GuiElement.scaled(9), chipH);
            }

            // When a login streak exists, room for the streak dot is reserved to the left of the
            // online chip.
            double trackPad = GuiElement.scaled(ContentPad);
            double trackR   = GuiElement.scaled(6);
            bool hasStreak = _serverPacket.LoginStreak > 0;
            double streakReserve = hasStreak ? trackPad + trackR : 0;

            if (ProfileCfg.ShowOnlineStatusChip)
            {
                // The online chip sits left of the date column, vertically centered on the same
                // stack.
                double ox = rx - stackGap - onlineW - streakReserve;
                double oy = stackY + (stackH - onlineChipH) / 2;
                PlayerProfileDrawing.DrawChip(ctx, ox, oy, new RGBA(onlineClr.R, onlineClr.G, onlineClr.B, 0.15),
                    onlineText, onlineClr, 0, 0);

                if (hasStreak)
                {
                    // The streak dot is centered trackR + trackPad/2 left of the online chip, with
                    // a radius of trackPad/2. A streak of 7 or more gets the warmer orange stroke.
                    double trackCx = ox - trackR - trackPad / 2;
                    double trackCy = oy + onlineChipH / 2;
                    double trackDot = trackPad / 2;
                    ctx.SetSourceRGBA(0.12, 0.10, 0.06, 0.85);
                    ctx.Arc(trackCx, trackCy, trackDot, 0, Math.PI * 2);
                    ctx.Fill();

                    var trackStroke = _serverPacket.LoginStreak >= 7
                        ? new RGBA(0.95, 0.65, 0.2, 0.9)
                        : new RGBA(0.8, 0.75, 0.5, 0.8);
                    ctx.SetSourceRGBA(trackStroke.R, trackStroke.G, trackStroke.B, trackStroke.A);
                    ctx.LineWidth = GuiElement.scaled(1.2);
                    ctx.Arc(trackCx, trackCy, trackDot, 0, Math.PI * 2);
                    ctx.Stroke();

                    // The streak number is centered on the dot using its measured width, with a 3
                    // scaled baseline drop.
                    string trackText = _serverPacket.LoginStreak.ToString();
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(GuiElement.scaled(9));
                    double trackW = GetTextWidth(ctx, trackText);
                    ctx.SetSourceRGBA(0.95, 0.92, 0.8, 0.95);
                    ctx.MoveTo(trackCx - trackW / 2, trackCy + GuiElement.scaled(3));
                    ctx.ShowText(trackText);
                }
            }
        }
    }

    /// <summary>
    /// The sidebar's draw rectangle is stored in fields, and the tab hit list is rebuilt from
    /// scratch as (x, y, w, h, tabId) entries in drawing order.
    /// </summary>
    private void DrawSidebar(Context ctx, ElementBounds b)
    {
        double x = b.drawX, y = b.drawY;
        double w = b.OuterWidth, h = b.OuterHeight;
        sidebarDrawX = x;
        sidebarDrawY = y;
        sidebarDrawW = w;
        sidebarDrawH = h;

        double pad = GuiElement.scaled(DialogTopMargin);
        double tabH = GuiElement.scaled(40);
        double tabG = GuiElement.scaled(4);
        double r = GuiElement.scaled(4);
        double tabY = y + GuiElement.scaled(8);
        _sidebarTabBounds.Clear();

        // While the notify panel is open on the player's own profile, the settings sidebar
        // replaces the whole tab list.
        if (_notifyOpen && !IsViewingOtherProfile)
        {
            DrawSettingsSidebar(ctx, x, tabY, w, pad, tabH, tabG, r);
        }
        else
        {
            // Track which custom tabs have been rendered as dual row.
            var dualRowHandled = new HashSet<int>();

            // ---- Home tab ----
            if (IsTabVisible(0))
            {
                // Builtin rows advance tabY by reference, so each later row stacks below the ones
                // already drawn.
                DrawBuiltinTabRow(ctx, x, ref tabY, w, pad, tabH, tabG, r, 0, dualRowHandled);
            }

            // When tabs 1 and 2 are both visible they share one row: tab 1 gets a quarter of the
            // width minus the gap and tab 2 the rest. With rowW 180 and gap 4 that is 44 and 132,
            // which fill 180 together with the gap.
            if (IsTabVisible(1) && IsTabVisible(2))
            {
                double rowX = x + pad;
                double rowW = w - pad * 2;
                double halfW = (rowW - tabG) * 0.25;
                double statW = rowW - halfW - tabG;
                _sidebarTabBounds.Add((rowX, tabY, halfW, tabH, 1));
                DrawSidebarTabRect(ctx, rowX, tabY, halfW, tabH, r, 1, DrawSidebarIconCached, true);
                _sidebarTabBounds.Add((rowX + halfW + tabG, tabY, statW, tabH, 2));
                DrawSidebarTabRect(ctx, rowX + halfW + tabG, tabY, statW, tabH, r, 2, DrawSidebarIconCached, false);
                tabY += tabH + tabG;
            }
            else
            {
                if (IsTabVisible(1)) DrawBuiltinTabRow(ctx, x, ref tabY, w, pad, tabH, tabG, r, 1, dualRowHandled);
                if (IsTabVisible(2)) DrawBuiltinTabRow(ctx, x, ref tabY, w, pad, tabH, tabG, r, 2, dualRowHandled);
            }

            // Tabs 3 to 5 each take a full-width row, skipping any that are hidden.
            int[] runeTabs = { 3, 4, 5 };
            foreach (int tabId in runeTabs)
            {
                if (!IsTabVisible(tabId)) continue;
                DrawBuiltinTabRow(ctx, x, ref tabY, w, pad, tabH, tabG, r, tabId, dualRowHandled);
            }

            // ---- Custom Tabs grouped by SidebarGroup ----
            if (_customTabs != null)
            {
                // Custom tabs take ids from CustomTabBaseIndex plus their list index. Ungrouped
                // tabs get a full row, and tabs with a group are laid out together in one row.
                for (int ci = 0; ci < _customTabs.Count; ci++)
                {
                    var provider = _customTabs[ci];
                    if (!provider.ShowSidebarButton || dualRowHandled.Contains(ci)) continue;

                    if (string.IsNullOrWhiteSpace(provider.SidebarGroup))
                    {
                        DrawSidebarCustomTab(ctx, x, ref tabY, w, pad, tabH, tabG, r, CustomTabBaseIndex + ci, provider);
                        continue;
                    }

                    // Multiple custom tabs sharing the same group label render as a dual/N-column row.
                    int start = ci;
                    double shareSum = 0;
                    int groupCount = 0;
                    // Only consecutive tabs with the same group name (case-insensitive) join a
                    // row. Hidden tabs inside the run are consumed but add no share and no gap.
                    // groupCount is at least 1 because the first tab already passed the visibility
                    // check.
                    while (ci < _customTabs.Count && string.Equals(_customTabs[ci].SidebarGroup, provider.SidebarGroup, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_customTabs[ci].ShowSidebarButton)
                        {
                            shareSum += _customTabs[ci].SidebarGroupShare;
                            groupCount++;
                        }
                        ci++;
                    }

                    double rowX = x + pad;
                    // The row width left for tabs excludes the gaps between the visible members.
                    double rowW = w - pad * 2 - tabG * (groupCount - 1);
                    int gIndex = start;
                    while (gIndex < ci)
                    {
                        int tabId = CustomTabBaseIndex + gIndex;
                        var gp = _customTabs[gIndex];
                        if (!gp.ShowSidebarButton) { gIndex++; continue; }
                        // Widths follow SidebarGroupShare: shares 1 and 3 over a rowW of 176 give
                        // 44 and 132. If all shares are zero, the row is split evenly.
                        double share = shareSum > 0 ? gp.SidebarGroupShare / shareSum : 1.0 / groupCount;
                        double sw = rowW * share;
                        bool active = tabId == curTab;
                        bool hover = IsHovering(rowX, tabY, sw, tabH);
                        bool pressed = IsPressed(rowX, tabY, sw, tabH);

                        // The hit rectangle is recorded before painting, with the same geometry as
                        // the drawn card.
                        _sidebarTabBounds.Add((rowX, tabY, sw, tabH, tabId));

                        // Fill priority: the active tab uses the card surface, a hovered inactive
                        // tab is lighter, and pressing darkens whichever fill was chosen by 15%
                        // without changing alpha.
                        var fill = active
                            ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.50)
                            : new RGBA(0.08, 0.08, 0.10, 0.3);
                        if (hover && !active) fill = new RGBA(0.12, 0.12, 0.14, 0.45);
                        if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);

                        PlayerProfileDrawing.DrawCardBackground(ctx, rowX, tabY, sw, tabH, r, fill,
                            active ? ArcanumGuiTheme.Accent.WithAlpha(0.40) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.12));

                        double iconSize = GuiElement.scaled(DialogTopMargin);
                        // With the label hidden, the icon is centered in the cell; otherwise it
                        // sits 18 scaled from the left edge.
                        double iconX = gp.HideSidebarLabel ? rowX + sw / 2.0 : rowX + GuiElement.scaled(18);
                        double iconY = tabY + tabH / 2.0;
                        var iconColor = active ? ArcanumGuiTheme.Accent : (hover ? new RGBA(0.85, 0.82, 0.78, 1.0) : new RGBA(0.65, 0.62, 0.58, 1.0));
                        // The provider's icon delegate is called dynamically with (ctx, x, y,
                        // size, color); any exception is logged and swallowed, so one failing
                        // provider does not stop the rest of the sidebar from drawing.
                        try { gp.DrawIcon?.DynamicInvoke(ctx, iconX, iconY, iconSize, iconColor); }
                        catch (Exception ex) { QuestLog.Swallow(ex, "system/errors", "[PlayerProfileGui]", capi); }

                        if (!gp.HideSidebarLabel)
                        {
                            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                            ctx.SetFontSize(GuiElement.scaled(11));
                            ctx.SetSourceRGBA(active ? 0.95 : 0.70, active ? 0.92 : 0.67, active ? 0.88 : 0.62, active ? 1.0 : (hover ? 0.90 : 0.70));
                            string label = GetTabLabel(tabId);
                            double labelX = rowX + GuiElement.scaled(38);
                            double maxW = sw - GuiElement.scaled(46);
                            // Labels start 38 scaled in and are truncated to the cell width minus
                            // 46 scaled, keeping room for the icon and the badge.
                            if (GetTextWidth(ctx, label) > maxW) label = TruncateText(ctx, label, maxW);
                            ctx.MoveTo(labelX, tabY + tabH / 2.0 + GuiElement.scaled(4));
                            ctx.ShowText(label);
                        }
                        // Icon-only cells show a small dot for pending items, while labeled cells
                        // show a count badge.
                        if (gp.HideSidebarLabel) DrawTabDot(ctx, rowX, tabY, sw, GetSidebarBadgeCount(tabId));
                        else DrawTabBadge(ctx, rowX, tabY, sw, tabH, GetSidebarBadgeCount(tabId));

                        rowX += sw + tabG;
                        gIndex++;
                    }
                    tabY += tabH + tabG;
                    // After the inner loop gIndex equals ci, so setting ci to gIndex - 1 lets the
                    // outer loop's increment land on the first tab after the group.
                    ci = gIndex - 1;
                }
            }

            // ---- Achievement Leaders button ----
            if (IsTabVisible(6))
            {
                // The leaders button is pinned to the sidebar bottom (1.5 pads above the edge)
                // regardless of how far tabY advanced, with a divider drawn just above it.
                double leadersY = y + h - pad * 1.5 - tabH;
                double lw = w - pad * 2;
                double lx = x + pad;
                bool ltActive = curTab == 6;
                bool ltHover = IsHovering(lx, leadersY, lw, tabH);
                bool ltPress = IsPressed(lx, leadersY, lw, tabH);

                var ltFill = ltActive
                    ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.50)
                    : new RGBA(0.08, 0.08, 0.10, 0.3);
                if (ltHover && !ltActive) ltFill = new RGBA(0.12, 0.12, 0.14, 0.45);
                if (ltPress) ltFill = new RGBA(ltFill.R * 0.85, ltFill.G * 0.85, ltFill.B * 0.85, ltFill.A);

                PlayerProfileDrawing.DrawCardBackground(ctx, lx, leadersY, lw, tabH, r, ltFill,
                    ltActive ? ArcanumGuiTheme.Accent.WithAlpha(0.40) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.12));

                double ltIconSize = GuiElement.scaled(DialogTopMargin);
                double ltIconX = lx + GuiElement.scaled(18);
                double ltIconY = leadersY + tabH / 2.0;
                var ltIconColor = ltActive ? ArcanumGuiTheme.Accent : (ltHover ? new RGBA(0.85, 0.82, 0.78, 1.0) : new RGBA(0.65, 0.62, 0.58, 1.0));
                // A replacement provider for tab 6 draws its own icon, with errors swallowed and
                // logged; otherwise the cached builtin icon is used.
                var ltTabRepl = GetTabReplacement(6);
                if (ltTabRepl != null)
                {
                    try { ltTabRepl.DrawIcon?.DynamicInvoke(ctx, ltIconX, ltIconY, ltIconSize, ltIconColor); }
                    catch (Exception ex) { QuestLog.Swallow(ex, "system/errors", "[PlayerProfileGui]", capi); }
                }
                else
                {
                    DrawSidebarIconCached(ctx, 6, ltIconX, ltIconY, ltIconSize, ltIconColor);
                }

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(11));
                ctx.SetSourceRGBA(ltActive ? 0.95 : 0.70, ltActive ? 0.92 : 0.67, ltActive ? 0.88 : 0.62, ltActive ? 1.0 : (ltHover ? 0.90 : 0.70));
                string ltLabel = GetTabLabel(6);
                ctx.MoveTo(lx + GuiElement.scaled(38), leadersY + tabH / 2.0 + GuiElement.scaled(4));
                ctx.ShowText(ltLabel);

                DrawTabBadge(ctx, lx, leadersY, lw, tabH, GetSidebarBadgeCount(6));
                // The leaders button rectangle is kept in its own fields, separate from
                // _sidebarTabBounds.
                _leadersBtnX = lx;
                _leadersBtnY = leadersY;
                _leadersBtnW = lw;
                _leadersBtnH = tabH;

                PlayerProfileDrawing.DrawSilverDivider(ctx, x + pad, leadersY - tabG * 1.5, w - pad * 2, 0.15);
            }
        }
    }

    /// <summary>
    /// Draws a full-width custom tab row inset by pad on both sides, then moves tabY down by one
    /// row height plus a gap.
    /// </summary>
    private void DrawSidebarCustomTab(Context ctx, double x, ref double tabY, double w, double pad, double tabH, double tabG, double r, int tabIndex, ProfileTabProvider provider)
    {
        double tx = x + pad;
        double tw = w - pad * 2;
        DrawSidebarCustomTabRect(ctx, tx, tabY, tw, tabH, r, tabIndex, provider);
        tabY += tabH + tabG;
    }
}
}
