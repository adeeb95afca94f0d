/*
 * Draws the profile dialog's sidebar tab buttons and its main content panel, caches rendered icons
 * as reusable surfaces, and responds to tab clicks and mouse movement. Each sidebar row goes
 * through DrawBuiltinTabRow, which either draws one full-width built-in tab or splits the row
 * between a custom provider's button and the built-in tab it is paired with. Both tab drawers
 * finish with DrawTabBadge, which is fed by GetSidebarBadgeCount. DrawContent first resets the
 * bounds and hover state kept for each frame, then hands drawing to the notify settings, a
 * replacement provider, a built-in tab method or a custom provider. OnTabClicked clears scroll
 * offsets and caches, and OnMouseMove turns the pointer position into a hover key and redraws only
 * what a change of that key affects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest;
using VsQuest.Gui.PlayerProfile;
using ArcanumLib.Gui.Theme;
using ArcanumLib.Gui.Animations;
using ArcanumLib.Gui.Overlays;
using ArcanumLib.Gui.Icons;
using VsQuest.Gui.Icons.Glyphs;

#nullable disable

namespace VsQuest.Gui.PlayerProfile;

    // ===================================================================
    // Player Profile GUI
    // 7 tabs: Overview, Bosses, Quests, Seals, Achievements, Runes, Leaderboards
    // ===================================================================

    public partial class PlayerProfileGui : GuiDialog
    {
        // -- Sidebar tab: custom-tab row -> compact Custom button + child tab --
        private void DrawSidebarCustomTabRect(Context ctx, double tabX, double tabY, double tabW, double tabH,
            double r, int tabIndex, ProfileTabProvider provider)
        {
            // The active state sets the fill, border, icon and label colours. Hover and press are
            // tested against this button's own rectangle.
            bool active = tabIndex == curTab;
            bool hovered = IsHovering(tabX, tabY, tabW, tabH);
            bool pressed = IsPressed(tabX, tabY, tabW, tabH);
            // The hit rectangle is recorded under tabIndex, which for a paired button is
            // CustomTabBaseIndex plus the provider's position in _customTabs.
            _sidebarTabBounds.Add((tabX, tabY, tabW, tabH, tabIndex));

            RGBA fill = active ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.5) : new RGBA(0.08, 0.08, 0.10, 0.30);
            if (hovered && !active) fill = new RGBA(0.12, 0.12, 0.14, 0.45);
            // A press darkens whichever fill was chosen by 15% and keeps its alpha. For example,
            // the hovered fill of 0.12 becomes 0.102 per channel.
            if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);
            PlayerProfileDrawing.DrawCardBackground(ctx, tabX, tabY, tabW, tabH, r, fill,
                active ? ArcanumGuiTheme.Accent.WithAlpha(0.4) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.12),
                false, false);

            double iconSize = GuiElement.scaled(DialogTopMargin);
            // When the provider hides its label, the icon is centred in the button. Otherwise it
            // sits 18 scaled units from the left edge, leaving room for the label that starts at
            // 38.
            double iconX = provider.HideSidebarLabel ? tabX + tabW / 2 : tabX + GuiElement.scaled(18);
            double iconY = tabY + tabH / 2;
            var iconColor = active ? ArcanumGuiTheme.Accent
                : hovered ? new RGBA(0.85, 0.82, 0.78, 1) : new RGBA(0.65, 0.62, 0.58, 1);
            // DrawIcon is an untyped delegate invoked late-bound with (ctx, x, y, size, colour). A
            // throw or an argument mismatch is logged through QuestLog.Swallow, and drawing
            // carries on with the label and badge.
            try { provider.DrawIcon?.DynamicInvoke(ctx, iconX, iconY, iconSize, iconColor); }
            catch (Exception ex)
            {
                QuestLog.Swallow(ex, "system/errors", "[PlayerProfileGui]", capi);
            }

            if (!provider.HideSidebarLabel)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetSourceRGBA(active ? 0.95 : 0.7, active ? 0.92 : 0.67, active ? 0.88 : 0.62,
                    active ? 1.0 : (hovered ? 0.9 : 0.7));

                string tabLabel = GetTabLabel(tabIndex);
                double textX = tabX + GuiElement.scaled(38);
                // The text may run from its start to 8 scaled units short of the button's right
                // edge.
                double maxTextW = tabX + tabW - GuiElement.scaled(8) - textX;
                double fontSize = 11;
                ctx.SetFontSize(GuiElement.scaled(fontSize));
                // The font shrinks in 0.5 steps until the label fits, with 9.5 as the floor. That
                // allows at most three steps: 11, 10.5, 10, 9.5.
                while (fontSize > 9.5 && GetTextWidth(ctx, tabLabel) > maxTextW)
                {
                    fontSize -= 0.5;
                    ctx.SetFontSize(GuiElement.scaled(fontSize));
                }

                ctx.MoveTo(textX, tabY + tabH / 2 + GuiElement.scaled(4));
                // A label still too wide at 9.5 is passed to TruncateText with the same width
                // limit.
                ctx.ShowText(TruncateText(ctx, tabLabel, maxTextW));
            }

            DrawTabBadge(ctx, tabX, tabY, tabW, tabH, GetSidebarBadgeCount(tabIndex));
        }

        private int FindRowPairIndex(int tabIndex)
        {
            // The method returns -1 when there are no custom tabs or when tabIndex is not a
            // built-in slot, so only built-in rows can be paired.
            if (_customTabs == null || tabIndex < 0 || tabIndex >= ProfileTabRegistry.BuiltInTabIds.Length) return -1;
            string builtInId = ProfileTabRegistry.BuiltInTabIds[tabIndex];
            // Only the first provider that has a sidebar button and names this tab's id (compared
            // case-insensitively) is paired. A later provider naming the same row gets no pairing
            // here.
            for (int i = 0; i < _customTabs.Count; i++)
            {
                var p = _customTabs[i];
                if (p.ShowSidebarButton && string.Equals(p.RowWithTabId, builtInId, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private void DrawBuiltinTabRow(Context ctx, double x, ref double tabY, double w, double pad,
            double tabH, double tabGap, double r, int tabIndex, HashSet<int> drawnPairs)
        {
            int pairIdx = FindRowPairIndex(tabIndex);
            // The unpaired path records the hit bounds itself because DrawSidebarTabRect does not
            // record them. DrawSidebarTab then advances tabY.
            if (pairIdx < 0)
            {
                double tabX = x + pad;
                double tabW = w - pad * 2;
                _sidebarTabBounds.Add((tabX, tabY, tabW, tabH, tabIndex));
                DrawSidebarTab(ctx, x, ref tabY, w, pad, tabH, tabGap, r, tabIndex, DrawSidebarIconCached);
                return;
            }

            // Custom button first, child tab second.
            double rx = x + pad;
            double rw = w - pad * 2;
            // RowShare is clamped to 0.05–0.95 so neither half of the row collapses. For example,
            // with rw=200, tabGap=4 and share 0.3, customW = 196×0.3 = 58.8 and childW =
            // 200−58.8−4 = 137.2.
            double share = Math.Clamp(_customTabs[pairIdx].RowShare, 0.05, 0.95);
            double customW = (rw - tabGap) * share;
            double childW = rw - customW - tabGap;
            // This offset index is what GetSidebarBadgeCount and DrawContent compare against
            // CustomTabBaseIndex to treat a tab as custom.
            int customIdx = CustomTabBaseIndex + pairIdx;
            DrawSidebarCustomTabRect(ctx, rx, tabY, customW, tabH, r, customIdx, _customTabs[pairIdx]);
            _sidebarTabBounds.Add((rx + customW + tabGap, tabY, childW, tabH, tabIndex));
            // The built-in half is drawn with its label (iconOnly is false), in the narrower
            // rectangle to the right of the custom button.
            DrawSidebarTabRect(ctx, rx + customW + tabGap, tabY, childW, tabH, r, tabIndex, DrawSidebarIconCached,
                false);
            // The paired path does not use DrawSidebarTab, so it advances tabY itself by one row
            // plus the gap.
            tabY += tabH + tabGap;
            // The pair index is added to the caller's set to mark that provider as already placed
            // in this pass.
            drawnPairs.Add(pairIdx);
        }

        private void DrawSidebarTab(Context ctx, double x, ref double tabY, double w, double pad,
            double tabH, double tabGap, double r, int tabIndex, Action<Context, int, double, double, double, RGBA> drawIcon)
        {
            // The tab is inset by pad on both sides. tabY is advanced by the row height plus the
            // gap so the next row starts below this one.
            double tabX = x + pad;
            double tabW = w - pad * 2;
            DrawSidebarTabRect(ctx, tabX, tabY, tabW, tabH, r, tabIndex, drawIcon, false);
            tabY += tabH + tabGap;
        }

        private void DrawSidebarTabRect(Context ctx, double tabX, double tabY, double tabW, double tabH,
            double r, int tabIndex, Action<Context, int, double, double, double, RGBA> drawIcon,
            bool iconOnly)
        {
            // The colours follow the same rules as DrawSidebarCustomTabRect. Unlike that method,
            // this one records no hit bounds; its callers do.
            bool active = tabIndex == curTab;
            bool hovered = IsHovering(tabX, tabY, tabW, tabH);
            bool pressed = IsPressed(tabX, tabY, tabW, tabH);

            RGBA fill = active ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.5) : new RGBA(0.08, 0.08, 0.10, 0.30);
            if (hovered && !active) fill = new RGBA(0.12, 0.12, 0.14, 0.45);
            if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);
            PlayerProfileDrawing.DrawCardBackground(ctx, tabX, tabY, tabW, tabH, r, fill,
                active ? ArcanumGuiTheme.Accent.WithAlpha(0.4) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.12),
                false, false);

            double iconSize = GuiElement.scaled(DialogTopMargin);
            double iconX = iconOnly ? tabX + tabW / 2 : tabX + GuiElement.scaled(18);
            double iconY = tabY + tabH / 2;
            var iconColor = active ? ArcanumGuiTheme.Accent :
                hovered ? new RGBA(0.85, 0.82, 0.78, 1) : new RGBA(0.65, 0.62, 0.58, 1);

            // A provider that replaces this built-in tab supplies the icon through its own
            // delegate, with failures swallowed. Otherwise the drawIcon callback passed in by the
            // caller is used.
            ProfileTabProvider replacement = GetTabReplacement(tabIndex);
            if (replacement != null)
            {
                try { replacement.DrawIcon?.DynamicInvoke(ctx, iconX, iconY, iconSize, iconColor); }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "system/errors", "[PlayerProfileGui]", capi);
                }
            }
            else
            {
                drawIcon(ctx, tabIndex, iconX, iconY, iconSize, iconColor);
            }

            if (!iconOnly)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                // Built-in labels use a fixed size of 11, with no shrinking or truncation.
                ctx.SetFontSize(GuiElement.scaled(11));
                ctx.SetSourceRGBA(active ? 0.95 : 0.7, active ? 0.92 : 0.67, active ? 0.88 : 0.62,
                    active ? 1.0 : (hovered ? 0.9 : 0.7));

                string tabLabel = GetTabLabel(tabIndex);
                ctx.MoveTo(tabX + GuiElement.scaled(38), tabY + tabH / 2 + GuiElement.scaled(4));
                ctx.ShowText(tabLabel);
            }

            DrawTabBadge(ctx, tabX, tabY, tabW, tabH, GetSidebarBadgeCount(tabIndex));
        }

        private int GetSidebarBadgeCount(int tabIndex)
        {
            // Indices at or above CustomTabBaseIndex look up a custom provider, and lower indices
            // look up a replacement. Either one may supply a badge count.
            var replacement = tabIndex >= CustomTabBaseIndex ? GetCustomTabProvider(tabIndex) : GetTabReplacement(tabIndex);

            if (replacement?.GetBadgeCount != null)
            {
                try
                {
                    // The provider's count is invoked with the dialog. A null result counts as 0
                    // and negatives are clamped to 0. A throw, including a failed cast from a
                    // non-int result, is swallowed and falls through to the built-in counts.
                    return Math.Max(0, (int)(replacement.GetBadgeCount.DynamicInvoke(this) ?? 0));
                }
                catch (Exception ex)
                {
                    QuestLog.Swallow(ex, "system/errors", "[PlayerProfileGui]", capi);
                }
            }

            // When viewing another player's profile, no built-in badges are shown.
            if (IsViewingOtherProfile) return 0;
            // Tab 2 shows the active quest count from the last server packet, or 0 before any
            // packet has arrived. Tab 4 shows the number of unclaimed achievement rewards.
            if (tabIndex == 2) return _serverPacket?.ActiveQuests ?? 0;
            if (tabIndex == 4) return CountUnclaimedAchievementRewards();
            return 0;
        }

        private void DrawTabDot(Context ctx, double tabX, double tabY, double tabW, int count)
        {
            // Nothing is drawn for a zero or negative count.
            if (count <= 0) return;

            double dot = GuiElement.scaled(3.5);
            double x = tabX + tabW - GuiElement.scaled(5);
            double y = tabY + GuiElement.scaled(5);
            ctx.NewPath();
            // A dark disc 1.2 scaled units wider is filled first, so the orange dot drawn over it
            // keeps a dark outline in the tab's top-right corner.
            ctx.Arc(x, y, dot + GuiElement.scaled(1.2), 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.08, 0.06, 0.05, 0.9);
            ctx.Fill();
            ctx.NewPath();
            ctx.Arc(x, y, dot, 0, Math.PI * 2);
            ctx.SetSourceRGBA(0.92, 0.36, 0.22, 1);
            ctx.Fill();
        }

        private void DrawTabBadge(Context ctx, double tabX, double tabY, double tabW, double tabH, int count)
        {
            // A zero or negative count draws nothing. Counts above 99 are shown as "99+".
            if (count <= 0) return;

            string label = count > 99 ? "99+" : count.ToString();
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(9));
            double textW = GetTextWidth(ctx, label);
            double diameter = GuiElement.scaled(ContentPad);
            // The width never falls below the height, so a single digit gives a circle. Longer
            // labels widen it into a pill with 4.5 scaled units of padding per side.
            double badgeW = Math.Max(diameter, textW + GuiElement.scaled(9));
            double badgeX = tabX + tabW - badgeW - GuiElement.scaled(7);
            // The badge is right-aligned 7 scaled units from the tab's edge and centred
            // vertically.
            double badgeY = tabY + (tabH - diameter) / 2;
            ArcanumGuiTheme.FillRoundedRect(ctx, badgeX, badgeY, badgeW, diameter, diameter / 2,
                new RGBA(0.6, 0.16, 0.10, 0.92));
            // The outline is inset half a unit on each side so it sits over the fill's edge with
            // the same corner radius.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, badgeX + 0.5, badgeY + 0.5, badgeW - 1, diameter - 1, diameter / 2,
                new RGBA(0.92, 0.42, 0.28, 0.85), GuiElement.scaled(1));
            ctx.SetSourceRGBA(1, 0.96, 0.88, 1);
            // The text is centred horizontally, with its baseline 3.2 scaled units below the badge
            // centre.
            ctx.MoveTo(badgeX + (badgeW - textW) / 2, badgeY + diameter / 2 + GuiElement.scaled(3.2));
            ctx.ShowText(label);
        }

        private void DrawSidebarIconCached(Context ctx, int index, double cx, double cy, double s, RGBA color)
        {
            bool sil = UseSilhouetteIcons;
            // The key includes the icon style and the index, so switching silhouette mode draws
            // into a separate cached surface rather than reusing the other style's shape.
            string key = $"sidebar:{(sil ? "sil" : "classic")}:{index}";
            DrawCachedIcon(ctx, key, cx, cy, s, color, (c, dcx, dcy, ds) =>
            {
                if (sil)
                {
                    string glyphId = index switch
                    {
                        0 => "eye",      // Overview
                        1 => "skull",    // Bosses
                        2 => "scroll",   // Quests
                        3 => "medal",    // Seals
                        4 => "trophy",   // Achievements
                        5 => "rune",     // Runes
                        6 => "podium",   // Leaderboards
                        _ => null
                    };
                    // Silhouette glyphs are drawn at 92% size. An index with no glyph, or a Draw
                    // call that returns false, falls through to the registry icon.
                    if (glyphId != null && ProfileGlyphs.Draw(c, glyphId, dcx, dcy, ds * 0.92 )) return;
                }

                // Icons are drawn in white because the cached surface is used only as an alpha
                // mask. The real colour is applied later in DrawCachedIcon.
                var white = new RGBA(1, 1, 1, 1);
                switch (index)
                {
                    case 0: CustomIconRegistry.TryDraw("vsquest:profile-eye", c, dcx, dcy, ds, white); break;
                    case 1: CustomIconRegistry.TryDraw("vsquest:profile-fire-skull", c, dcx, dcy, ds, white); break;
                    case 2: CustomIconRegistry.TryDraw("vsquest:profile-scroll", c, dcx, dcy, ds, white); break;
                    case 3: CustomIconRegistry.TryDraw("vsquest:profile-seal-medal", c, dcx, dcy, ds, white); break;
                    case 4: CustomIconRegistry.TryDraw("vsquest:profile-trophy", c, dcx, dcy, ds, white); break;
                    case 5: CustomIconRegistry.TryDraw("vsquest:profile-rune", c, dcx, dcy, ds, white); break;
                    case 6: CustomIconRegistry.TryDraw("vsquest:profile-people", c, dcx, dcy, ds, white); break;
                }
            });
        }

        private void DrawContentLocal(Context ctx, ElementBounds b)
        {
            // The origin is shifted by −drawX, −drawY so DrawContent's absolute coordinates land
            // at the origin of this context. Restore sits in finally so the transform is undone
            // even when a tab throws.
            ctx.Save();
            try
            {
                ctx.Translate(-b.drawX, -b.drawY);
                DrawContent(ctx, b);
            }
            finally
            {
                ctx.Restore();
            }
        }

        // === MAIN CONTENT PANEL ===
        private void DrawContent(Context ctx, ElementBounds b)
        {
            double drawX = b.drawX, drawY = b.drawY;
            double panelW = b.OuterWidth, panelH = b.OuterHeight;
            // The panel rectangle is kept in fields shared with the rest of the dialog.
            contentDrawX = drawX;
            contentDrawY = drawY;
            contentDrawW = panelW;
            contentDrawH = panelH;

            // Reset per-frame bounds.
            _scrollBarBounds = (0, 0, 0, 0, 0, 0, 0, null);
            _horizontalScrollBarBounds = (0, 0, 0, 0, 0, 0, 0, null);
            _cardBounds.Clear();
            _overviewCardTabs.Clear();
            _archaicAnimVisible = false;
            _customTooltipBounds.Clear();
            _customHoverBounds.Clear();
            _tooltipText = null;

            double cardR = GuiElement.scaled(8);
            ArcanumGuiTheme.DrawCardBackground(ctx, drawX, drawY, panelW, panelH, cardR,
                fill: new RGBA(0.14, 0.12, 0.10, 0.40),
                gradientFill: new RGBA(0.10, 0.09, 0.08, 0.45),
                stroke: ArcanumGuiTheme.BorderShadow.WithAlpha(0.4),
                strokeW: GuiElement.scaled(1));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, drawX + 0.5, drawY + 0.5,
                panelW - 1, panelH - 1, cardR, alpha: 0.04);

            double cornerSize = GuiElement.scaled(18);
            double cornerInset = GuiElement.scaled(8);
            // The four ornaments are placed at the corners, and the two flags mirror each one
            // horizontally and vertically.
            PlayerProfileDrawing.DrawCornerOrnament(ctx, drawX + cornerInset, drawY + cornerInset, cornerSize, false, false);
            PlayerProfileDrawing.DrawCornerOrnament(ctx, drawX + panelW - cornerInset - cornerSize, drawY + cornerInset, cornerSize, true, false);
            PlayerProfileDrawing.DrawCornerOrnament(ctx, drawX + cornerInset, drawY + panelH - cornerInset - cornerSize, cornerSize, false, true);
            PlayerProfileDrawing.DrawCornerOrnament(ctx, drawX + panelW - cornerInset - cornerSize, drawY + panelH - cornerInset - cornerSize, cornerSize, true, true);

            ProfileTabProvider replacement = GetTabReplacement(curTab);
            // While open, the notification settings take precedence over every tab, but only on
            // the player's own profile.
            if (_notifyOpen && !IsViewingOtherProfile)
            {
                DrawNotifySettings(ctx, drawX, drawY, panelW, panelH);
            }
            else if (replacement != null && curTab >= 0 && curTab < tabLangKeys.Length)
            {
                // A replacement applies only when curTab indexes tabLangKeys. Its delegate
                // receives the panel rectangle, the latest server packet and the dialog. A failure
                // is logged with both tab ids, leaving just the background drawn.
                try { replacement.DrawContent?.DynamicInvoke(ctx, drawX, drawY, panelW, panelH, _serverPacket, this); }
                catch (Exception ex) { QuestLog.Warning("system/errors", "[PlayerProfileGui] Error drawing replacement tab '{0}' (replaces '{1}'): {2}", replacement.TabId, replacement.ReplacesTabId, ex); }
            }
            else
            switch (curTab)
            {
                case 0:  DrawOverviewTab(ctx, drawX, drawY, panelW, panelH); break;
                case 1:  DrawBossesTab(ctx, drawX, drawY, panelW, panelH); break;
                case 2:  DrawQuestsTab(ctx, drawX, drawY, panelW, panelH); break;
                case 3:  DrawSealsTab(ctx, drawX, drawY, panelW, panelH); break;
                case 4:  DrawAchievementsTab(ctx, drawX, drawY, panelW, panelH); break;
                case 5:  DrawRunesTab(ctx, drawX, drawY, panelW, panelH); break;
                case 6:  DrawLeadersTab(ctx, drawX, drawY, panelW, panelH); break;
                default:
                {
                    // An index outside 0–6 goes to a custom provider. If no provider matches, only
                    // the panel background and ornaments appear.
                    var cp = GetCustomTabProvider(curTab);
                    if (cp != null)
                    {
                        try { cp.DrawContent?.DynamicInvoke(ctx, drawX, drawY, panelW, panelH, _serverPacket, this); }
                        catch (Exception ex) { QuestLog.Warning("system/errors", "[PlayerProfileGui] Error drawing custom tab '{0}': {1}", cp.TabId, ex); }
                    }
                    break;
                }
            }

            // The shared tooltip is drawn only for built-in tabs. Custom tabs rely on the delayed
            // custom-tab-tooltip element that OnMouseMove drives.
            if (curTab < CustomTabBaseIndex)
                DrawTooltip(ctx);
        }

        // =================================================================
        // Icon rendering cache
        // =================================================================

        private ImageSurface GetIconSurface(string key, double targetS, Action<Context, double, double, double> drawer)
        {
            // The surface is rendered at twice the requested half-size, with a minimum of 16
            // pixels, and the size is part of the key. For example, targetS 10.3 gives ceil(20.6)
            // = 21 pixels and the key "…:21".
            int surfSize = Math.Max(16, (int)Math.Ceiling(targetS * 2));
            string fullKey = $"{key}:{surfSize}";

            if (_iconSurfaces.TryGetValue(fullKey, out var surf) && surf != null)
                return surf;

            surf = new ImageSurface(Format.ARGB32, surfSize, surfSize);
            using (var iCtx = new Context(surf))
            {
                // The Source operator with transparent black clears the new surface completely
                // before drawing.
                iCtx.Operator = Operator.Source;
                iCtx.SetSourceRGBA(0, 0, 0, 0);
                iCtx.Paint();

                iCtx.Operator = Operator.Over;
                iCtx.Antialias = Antialias.Subpixel;
                iCtx.SetSourceRGBA(1, 1, 1, 1);

                // The drawer gets the centre and half-size both equal to surfSize/2, so its shape
                // fills the whole surface.
                double s = surfSize / 2.0;
                drawer(iCtx, s, s, s);
            }

            _iconSurfaces[fullKey] = surf;
            return surf;
        }

        private void DrawCachedIcon(Context ctx, string key, double cx, double cy, double s, RGBA color, Action<Context, double, double, double> drawer)
        {
            var surf = GetIconSurface(key, s, drawer);
            ctx.Save();
            // The surface is placed so its centre lands on (cx, cy). MaskSurface then paints the
            // given colour through the surface's alpha, so one white shape can be tinted
            // differently on each draw.
            ctx.Translate(cx - s, cy - s);
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            ctx.MaskSurface(surf, 0, 0);
            ctx.Restore();
        }

        private void DrawSealIconCached(Context ctx, string sealId, string sealIcon, double cx, double cy, double s, RGBA color)
        {
            int surfSize = Math.Max(16, (int)Math.Ceiling(s * 2));
            // The seal key combines the seal id, its icon (or "default") and the pixel size, and
            // uses its own dictionary, separate from the other icons.
            string key = $"seal:{sealId}:{sealIcon ?? "default"}:{surfSize}";

            if (!_sealIconSurfaces.TryGetValue(key, out var surf) || surf == null)
            {
                surf = new ImageSurface(Format.ARGB32, surfSize, surfSize);
                using (var iCtx = new Context(surf))
                {
                    iCtx.Operator = Operator.Source;
                    iCtx.SetSourceRGBA(0, 0, 0, 0);
                    iCtx.Paint();

                    iCtx.Operator = Operator.Over;
                    iCtx.Antialias = Antialias.Subpixel;

                    double icx = surfSize / 2.0;
                    double cy2 = surfSize / 2.0;
                    // The seal is rendered at full size in its own colours, since this surface is
                    // painted directly rather than used as a mask.
                    PlayerProfileDrawing.DrawSealIcon(iCtx, sealId, sealIcon, icx, cy2, icx, new RGBA(1, 1, 1, 1));
                }
                _sealIconSurfaces[key] = surf;
            }

            ctx.Save();
            ctx.Translate(cx - s, cy - s);
            ctx.SetSourceSurface(surf, 0, 0);
            // Only the colour's alpha is used, to fade the seal. Nearly opaque values paint
            // plainly.
            if (color.A < 0.99) ctx.PaintWithAlpha(color.A);
            else ctx.Paint();
            ctx.Restore();
        }

        private void DrawOverviewIconCached(Context ctx, int index, double cx, double cy, double size, RGBA color)
        {
            bool sil = UseSilhouetteIcons;
            // The "overview" prefix keeps these indices from colliding with sidebar icon keys in
            // the shared cache.
            string key = $"overview:{(sil ? "sil" : "classic")}:{index}";
            DrawCachedIcon(ctx, key, cx, cy, size, color, (c, dcx, dcy, ds) =>
            {
                if (sil)
                {
                    string glyphId = index switch
                    {
                        0 => "skull",
                        1 => "book",
                        2 => "trophy",
                        3 => "hourglass",
                        4 => "tombstone",
                        5 => "banner",
                        _ => null
                    };
                    if (glyphId != null && ProfileGlyphs.Draw(c, glyphId, dcx, dcy, ds * 0.92 )) return;
                }

                var white = new RGBA(1, 1, 1, 1);
                switch (index)
                {
                    case 0: CustomIconRegistry.TryDraw("vsquest:profile-skull", c, dcx, dcy, ds, white); break;
                    case 1: CustomIconRegistry.TryDraw("vsquest:profile-book", c, dcx, dcy, ds, white); break;
                    case 2: CustomIconRegistry.TryDraw("vsquest:profile-trophy", c, dcx, dcy, ds, white); break;
                    case 3: CustomIconRegistry.TryDraw("vsquest:profile-hourglass", c, dcx, dcy, ds, white); break;
                    case 4: CustomIconRegistry.TryDraw("vsquest:profile-tombstone", c, dcx, dcy, ds, white); break;
                    case 5: CustomIconRegistry.TryDraw("vsquest:profile-banner", c, dcx, dcy, ds, white); break;
                }
            });
        }

        private void QueueProfileHoverWarmup()
        {
            // The queued flag stops the task from being enqueued twice, and the warmed flag stops
            // it from running again once it has completed.
            if (_profileHoverWarmupQueued || _profileHoverWarmed) return;
            _profileHoverWarmupQueued = true;
            capi.Event.EnqueueMainThreadTask(() =>
            {
                _profileHoverWarmupQueued = false;
                // The task runs later on the main thread, so it checks that the composer still
                // exists before redrawing.
                if (_profileHoverWarmed || SingleComposer == null) return;

                // Each hover element is redrawn once with its warming flag set and once after
                // clearing it, so it ends in its normal state.
                _warmingOverviewHover = true;
                SingleComposer.GetCustomDraw("overview-hover-0")?.Redraw();
                _warmingOverviewHover = false;
                SingleComposer.GetCustomDraw("overview-hover-0")?.Redraw();

                _warmingSealHover = true;
                SingleComposer.GetCustomDraw("seal-hover-0")?.Redraw();
                _warmingSealHover = false;
                SingleComposer.GetCustomDraw("seal-hover-0")?.Redraw();

                _profileHoverWarmed = true;
            }, "brinevan-profile-hover-warmup");
        }

        private void OnTabClicked(int id, GuiTab tab = null)
        {
            // Clicking the tab that is already open is ignored, so its scroll position and
            // selection survive a re-click.
            if (curTab == id) return;
            curTab = id;
            _bossScrollOffset = 0;
            _questScrollOffset = 0;
            _sealScrollOffset = 0;
            // Seal detail view and selection are dropped, so the Seals tab always reopens on its
            // grid.
            _sealDetailScrollOffset = 0;
            _showingSealDetail = false;
            _selectedSealId = null;
            _achScrollOffset = 0;
            _runeScrollOffset = 0;
            _leaderScrollOffset = 0;
            _runeSynergyDirty = true;
            _sealEquipBtnX = _sealEquipBtnY = _sealEquipBtnW = _sealEquipBtnH = 0;
            _sealEquipTitleId = null;
            // The quest caches are cleared and their counts set to -1. Per-tab hit lists are
            // emptied so nothing from the old tab stays clickable.
            _questItemsCache = null;
            _questActiveCountCache = -1;
            _questCompletedCountCache = -1;
            _cardBounds.Clear();
            _pinIconBounds.Clear();
            _claimBtnBounds.Clear();
            _overviewCardTabs.Clear();
            _lastHoverKey = null;
            // The Leaderboards tab requests fresh data each time it is entered.
            if (curTab == 6) RequestLeaderboardData();
            RequestSidebarRedraw();
            RequestRedraw(false);
        }

        public override void OnMouseMove(MouseEvent args)
        {
            if (_bgBounds == null) return;
            // Movement over a dialog stacked above this one is ignored.
            if (PointerOverDialogAbove(args.X, args.Y)) return;
            var (relX, relY) = GetRelativeMouse(args.X, args.Y);

            // While a scrollbar is being dragged, every move goes to the drag and hover tracking
            // pauses.
            if (_draggingScrollbar)
            {
                ApplyScrollbarDrag(relY);
                return;
            }
            if (_draggingHorizontalScrollbar)
            {
                ApplyHorizontalScrollbarDrag(relX);
                return;
            }

            bool insideNow = relX >= 0 && relY >= 0 && relX <= _bgBounds.OuterWidth && relY <= _bgBounds.OuterHeight;
            bool hoverChanged = insideNow != _mouseInside;
            // Moves of at most 1 unit on both axes are skipped unless the pointer crossed the
            // dialog edge. For example, (100,50) to (101,50.5) does nothing.
            bool closeToLastSample = Math.Abs(relX - _hoverX) <= 1 && Math.Abs(relY - _hoverY) <= 1;
            if (!hoverChanged && closeToLastSample) return;

            _hoverX = relX;
            _hoverY = relY;
            _mouseInside = insideNow;
            string newKey = ComputeHoverKey(relX, relY);
            var wasKey = _lastHoverKey;
            // Only a change of hover key causes work, and any tooltip text is cleared at that
            // point.
            if (wasKey == newKey) return;
            _tooltipText = null;
            _lastHoverKey = newKey;

            // Seal slots count only on the Seals grid, not in its detail view. Overview slots
            // count only on the Overview tab.
            bool sealHoverChanged = curTab == 3 && !_showingSealDetail && (TryGetSealHoverSlot(wasKey, out _) || TryGetSealHoverSlot(newKey, out _));
            bool overviewHoverChanged = curTab == 0 && (TryGetOverviewHoverSlot(wasKey, out _) || TryGetOverviewHoverSlot(newKey, out _));
            bool newIsSb = newKey.StartsWith("sidebar:");
            bool oldIsSb = wasKey?.StartsWith("sidebar:") ?? false;
            // The keys "none", "outside" and sidebar keys need no content redraw. Sidebar keys
            // instead trigger a sidebar redraw.
            bool newRedraw = newKey != "none" && newKey != "outside" && !newIsSb;
            bool oldRedraw = wasKey != null && wasKey != "none" && wasKey != "outside" && !oldIsSb;
            bool oldCustomTooltip = wasKey != null && wasKey.StartsWith("custom-tooltip:");
            bool newCustomTooltip = newKey.StartsWith("custom-tooltip:");

            if (newIsSb || oldIsSb) RequestSidebarRedraw();
            // The branches are tried in order: custom tooltip, seal slots, overview slots, full
            // redraw. Custom tooltips on custom tabs and the Seals tab appear after
            // TooltipDelayMs, and only if the captured key is still hovered.
            if ((curTab >= CustomTabBaseIndex || curTab == 3) && (oldCustomTooltip || newCustomTooltip))
            {
                if (newCustomTooltip)
                {
                    string key = newKey;
                    capi.Event.RegisterCallback(_ => ShowCustomTooltipIfStill(key), TooltipDelayMs);
                }
                // A tooltip already showing is hidden at once, even when the new key starts
                // another delayed tooltip.
                if (_customTooltipShown)
                {
                    _customTooltipShown = false;
                    _tooltipText = null;
                    SingleComposer?.GetCustomDraw("custom-tab-tooltip")?.Redraw();
                }
            }
            else if (sealHoverChanged)
            {
                // Only the old and new hover slots are redrawn, not the whole panel.
                RedrawSealHoverSlots(wasKey, newKey);
            }
            else if (overviewHoverChanged)
            {
                RedrawOverviewHoverSlots(wasKey, newKey);
            }
            else if (newRedraw || oldRedraw)
            {
                RequestRedraw(false);
            }

            // The menubutton sound plays on entering any hoverable element other than keys
            // starting "tab:". Sidebar keys start "sidebar:", so they play it too.
            if (newKey != "none" && newKey != "outside" && !newKey.StartsWith("tab:", StringComparison.Ordinal))
            {
                capi.Gui.PlaySound("menubutton");
            }
        }
    }
