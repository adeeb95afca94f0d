/*
 * Handles mouse input, overview card building and decorative card drawing for the player profile
 * dialog. The hit tests map local pointer coordinates to a showcase slot or a quest filter button,
 * using bounds arrays filled elsewhere. OnMouseWheel moves the scroll offset of the active tab, or
 * of the notification panel when that panel is open, and passes the wheel to custom tabs.
 * BuildOverviewCards merges built-in stat cards taken from _serverPacket with cards from
 * registered widget providers, then orders them by SortOrder. The Archaic draw helpers each flag
 * _archaicAnimVisible and start a shared 100 ms tick listener, which keeps redrawing until the
 * dialog closes or that flag is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Cairo;
using ProtoBuf;
using ArcanumLib.Gui.Content;
using ArcanumLib.Gui.Theme;
using VSQuest;
using VSQuest.Gui.FactionReputation;
using VsQuest.Gui.ProgressionParts;
using VsQuest.Gui.PlayerProfile.Overview;
using VsQuest.Achievements;
using VsQuest.Gui.Runes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Checks the three slots in order, where each row of _showcaseSlotBounds holds x, y, width
        /// and height. A slot whose width is zero or less counts as not laid out and is skipped.
        /// Edges are inclusive, so a point on a shared border returns the lower slot index. For
        /// example, with slot 0 at (10,20,50,50), the point (60,70) hits slot 0. Returns -1 when no
        /// slot matches.
        /// </summary>
        private int HitTestShowcaseSlot(double localX, double localY)
        {
            for (int slot = 0; slot < 3; slot++)
            {
                double sx = _showcaseSlotBounds[slot, 0];
                double sy = _showcaseSlotBounds[slot, 1];
                double sw = _showcaseSlotBounds[slot, 2];
                double sh = _showcaseSlotBounds[slot, 3];
                if (sw > 0 && localX >= sx && localX <= sx + sw && localY >= sy && localY <= sy + sh) return slot;
            }
            return -1;
        }

        private void SendShowcaseUpdate(List<string> showcase)
        {
            // When there is no network API or no "vsquest:ach" channel, the update is dropped
            // without any error.
            var channel = capi.Network?.GetChannel("vsquest:ach");
            if (channel == null) return;
            channel.SendPacket(new ShowcaseUpdateMsg { showcase = showcase });
        }

        /// <summary>
        /// Uses the same inclusive test as HitTestShowcaseSlot, but over two buttons, and returns
        /// -1 on a miss.
        /// </summary>
        private int HitTestQuestFilterButton(double localX, double localY)
        {
            for (int button = 0; button < 2; button++)
            {
                double bx = _questFilterButtonBounds[button, 0];
                double by = _questFilterButtonBounds[button, 1];
                double bw = _questFilterButtonBounds[button, 2];
                double bh = _questFilterButtonBounds[button, 3];
                if (bw > 0 && localX >= bx && localX <= bx + bw && localY >= by && localY <= by + bh) return button;
            }
            return -1;
        }

        public override void OnMouseWheel(MouseWheelEventArgs args)
        {
            if (!IsOpened()) return;
            // Don't scroll the profile when the wheel is over another open dialog.
            if (PointerOverDialogAbove(capi.Input.MouseX, capi.Input.MouseY)) return;
            // The notification panel takes the wheel before any tab does, but only on the player's
            // own profile. Its scroll is clamped to [0, _notifyMaxScroll] and the event is marked
            // handled, so neither tab scrolling nor base handling runs.
            if (_notifyOpen && !IsViewingOtherProfile)
            {
                // A positive delta scrolls up by scaled(34). For example, with _notifyScroll at 20
                // and a step of 34, Math.Max(0, -14) gives 0.
                _notifyScroll = Math.Max(0, Math.Min(_notifyMaxScroll, _notifyScroll + (args.delta > 0 ? -1 : 1) * GuiElement.scaled(34)));
                RequestRedraw();
                args.SetHandled();
                return;
            }

            // Only the sign of delta is used, and each tab has its own step: 1 here, QuestCardH,
            // AchEntryH, scaled(58) or 36 elsewhere. None of these offsets is clamped in this
            // method.
            if (curTab == 1)
            {
                _bossScrollOffset += args.delta > 0 ? -1 : 1;
            }
            else if (curTab == 2)
            {
                _questScrollOffset += args.delta > 0 ? -QuestCardH : QuestCardH;
            }
            else if (curTab == 3)
            {
                // Seal detail and the seal list keep separate offsets, so scrolling the detail
                // view leaves the list position as it was.
                if (_showingSealDetail)
                    _sealDetailScrollOffset += args.delta > 0 ? -1 : 1;
                else
                    _sealScrollOffset += args.delta > 0 ? -1 : 1;
            }
            else if (curTab == 4)
            {
                _achScrollOffset += args.delta > 0 ? -(int)AchEntryH : (int)AchEntryH;
            }
            else if (curTab == 5)
            {
                _runeScrollOffset += args.delta > 0 ? -(int)GuiElement.scaled(58) : (int)GuiElement.scaled(58);
            }
            else if (curTab == 6)
            {
                _leaderScrollOffset += args.delta > 0 ? -36 : 36;
            }
            else if (curTab >= CustomTabBaseIndex)
            {
                // Custom tabs receive the handler arguments (delta, packet, dialog) through
                // DynamicInvoke. deltaPrecise is preferred whenever it is nonzero. A tab without a
                // provider or handler is skipped through the null-conditional calls.
                var provider = GetCustomTabProvider(curTab);
                try
                {
                    // Forward the wheel only to tabs that provide a handler.
                    provider?.OnMouseWheel?.DynamicInvoke(
                        args.deltaPrecise != 0 ? args.deltaPrecise : args.delta,
                        _serverPacket,
                        this
                    );
                }
                catch (Exception ex)
                {
                    // Handler exceptions are logged and not rethrown, so the redraw and base call
                    // below still run.
                    QuestLog.Warning("system/errors", "[PlayerProfileGui] Error in custom tab OnMouseWheel for '{0}': {1}", provider?.TabId, ex);
                }
            }
            // This runs for every tab, including tab 0, which changes no offset.
            RequestRedraw();
            base.OnMouseWheel(args);
        }

        /// <summary>
        /// Builds the Overview card list. Built-in cards (bosses/quests/achievements/deaths/
        /// PvP/playtime) plus every registered <see cref="OverviewWidgetProvider"/>. Extension
        /// mods can also REPLACE a built-in by setting ReplacesWidgetId on their provider,
        /// which hides the built-in card.
        /// </summary>
        private List<OverviewCard> BuildOverviewCards()
        {
            var cards = new List<OverviewCard>();

            // Collect replacements: any provider with ReplacesWidgetId set tells us which
            // built-in widget to skip so we don't double-display the same stat.
            var reg = capi?.ModLoader?.GetModSystem<OverviewWidgetRegistry>(true);
            // Providers is null when the registry mod system is absent, and then only built-in
            // cards are produced.
            var providers = reg?.Providers;
            // The comparison ignores case, so a ReplacesWidgetId of "Playtime" still hides the
            // "playtime" card. Blank ids are ignored.
            var replacedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (providers != null)
            {
                foreach (var p in providers)
                {
                    if (!string.IsNullOrWhiteSpace(p.ReplacesWidgetId))
                        replacedIds.Add(p.ReplacesWidgetId);
                }
            }

            // Without a packet every count falls back to 0, except achTotal, which falls back to 1
            // so the achievements card reads "0/1".
            int bossCount = _serverPacket?.TotalBossKills ?? 0;
            int questCount = _serverPacket?.TotalQuestCompletions ?? 0;
            int achUnlocked = _serverPacket?.UnlockedAchievements ?? 0;
            int achTotal = _serverPacket?.TotalAchievements ?? 1;
            int achPoints = _serverPacket?.AchievementPoints ?? 0;
            int deaths = _serverPacket?.TotalDeaths ?? 0;
            int pvpKills = _serverPacket?.PvPKills ?? 0;
            int pvpDeaths = _serverPacket?.PvPDeaths ?? 0;
            // A negative value hides the playtime card. The "F0" format rounds, so 12.6 hours
            // shows as 13.
            float playHours = _serverPacket?.PlaytimeHours ?? 0f;

            // ── Built-in cards (skip any replaced by extension) ──────────────────
            if (ProfileCfg.ShowPlaytimeInOverview && playHours >= 0 && !replacedIds.Contains("playtime"))
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-playtime"), Value = LocalizationUtils.GetSafe("brinevan:time-h", playHours.ToString("F0")),
                    Color = new RGBA(0.75, 0.7, 0.6, 0.9), IconIndex = 3, TargetTab = -1, SortOrder = 100
                });

            // Built-in SortOrder values run from 100 to 600 in steps of 100, so provider cards can
            // be placed between them through their own SortOrder.
            if (ProfileCfg.ShowAchievementsInOverview && !replacedIds.Contains("achievements"))
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-achievements"), Value = $"{achUnlocked}/{achTotal}", SubValue = LocalizationUtils.GetSafe("brinevan:profile-overview-points", achPoints),
                    Color = new RGBA(0.95, 0.82, 0.45, 0.9), IconIndex = 2, TargetTab = 4, SortOrder = 200
                });

            if (ProfileCfg.ShowQuestsInOverview && !replacedIds.Contains("quests"))
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-quests"), Value = questCount.ToString(),
                    Color = new RGBA(0.60, 0.75, 0.90, 0.9), IconIndex = 1, TargetTab = 2, SortOrder = 300
                });

            if (ProfileCfg.ShowBossesInOverview && !replacedIds.Contains("bosses"))
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-bosses"), Value = bossCount.ToString(),
                    Color = new RGBA(0.95, 0.64, 0.38, 0.9), IconIndex = 0, TargetTab = 1, SortOrder = 400
                });

            if (ProfileCfg.ShowDeathsInOverview && !replacedIds.Contains("deaths"))
            {
                // The nemesis subline appears only when GetNemesis returns a value, and its two
                // items are passed as format arguments to the lang entry.
                var nemesis = GetNemesis();
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-deaths"), Value = deaths.ToString(),
                    SubValue = nemesis is { } n ? LocalizationUtils.GetSafe("brinevan:profile-overview-nemesis", n.Item1, n.Item2) : null,
                    Color = new RGBA(0.55, 0.55, 0.6, 0.9), IconIndex = 4, TargetTab = -1, SortOrder = 500
                });
            }

            // The two counts are shown as separate numbers, not a ratio. For example, 3 kills and
            // 5 deaths reads "3/5".
            if (ProfileCfg.ShowPvPInOverview && !replacedIds.Contains("pvp"))
                cards.Add(new OverviewCard
                {
                    Label = L("brinevan:profile-overview-pvp"), Value = $"{pvpKills}/{pvpDeaths}",
                    Color = new RGBA(0.85, 0.45, 0.45, 0.9), IconIndex = 5, TargetTab = -1, SortOrder = 600
                });

            // ── Extension-provided cards ─────────────────────────────────────────
            if (providers != null)
            {
                foreach (var p in providers)
                {
                    // The flag is checked inside the loop, so when it is off the loop stops on its
                    // first provider and no custom card is added.
                    if (!ProfileCfg.ShowCustomOverviewWidgets) break;
                    // Respect IsVisible. Evaluated first so a hidden widget skips GetValue entirely.
                    try
                    {
                        // A null IsVisible means the card is shown. A throw, a null return or a
                        // non-bool return fails here and is caught below, and the card is skipped
                        // silently.
                        if (p.IsVisible != null && !(bool)p.IsVisible.DynamicInvoke(_serverPacket)) continue;
                    }
                    catch
                    {
                        continue;
                    }

                    string value = "";
                    // A result that is not a string becomes "". On failure the error is logged and
                    // the card is still added with an empty value.
                    try { value = p.GetValue?.DynamicInvoke(_serverPacket) as string ?? ""; }
                    catch (Exception ex) { QuestLog.Warning("system/errors", "[PlayerProfileGui.Overview] non-critical GUI operation failed: {0}", ex); }

                    RGBA color = new RGBA(0.75, 0.7, 0.6, 0.9);
                    try
                    {
                        // A result that is not an RGBA leaves the default colour in place.
                        if (p.GetColor?.DynamicInvoke(_serverPacket) is RGBA c) color = c;
                    }
                    catch (Exception ex) { QuestLog.Warning("system/errors", "[PlayerProfileGui.Overview] non-critical GUI operation failed: {0}", ex); }

                    // If the lookup comes back empty or equal to the key itself (no translation),
                    // FallbackLabel is used, then WidgetId.
                    string label = LocalizationUtils.GetSafe(p.LangKey);
                    if (string.IsNullOrWhiteSpace(label) || label.Equals(p.LangKey, StringComparison.OrdinalIgnoreCase))
                        label = p.FallbackLabel ?? p.WidgetId;

                    // Resolve a string tab id to a numeric tab index. Unknown ids keep
                    // the provider's TargetTabIndex.
                    int resolvedTab = p.TargetTabIndex;
                    if (!string.IsNullOrWhiteSpace(p.TargetTabId))
                    {
                        int mapped = ResolveTabId(p.TargetTabId);
                        // ResolveTabId returns a negative value for an unknown id, and the
                        // provider's index is kept in that case.
                        if (mapped >= 0) resolvedTab = mapped;
                    }

                    // IconIndex -1 falls outside the built-in indexes 0–5. The icon comes from
                    // IconPath or the provider's DrawIcon delegate.
                    cards.Add(new OverviewCard
                    {
                        Label = label,
                        Value = value,
                        Color = color,
                        IconIndex = -1,
                        IconPath = p.IconPath,
                        TargetTab = resolvedTab,
                        CustomDrawIcon = p.DrawIcon,
                        SortOrder = p.SortOrder
                    });
                }
            }

            // Sort by SortOrder.
            cards.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
            // List.Sort is not stable, so cards with equal SortOrder may come out in any relative
            // order.
            return cards;
        }

        // ── Archaic ornament support ────────────────────────────────────────────────────

        // Re-draw while an Archaic ornament is onscreen so the glitter animates (~10 Hz).
        private void EnsureArchaicAnimTicker() {
            // A local copy of capi is captured by the tick lambda.
            var capi = this.capi;
            // At most one listener is registered, and an id of 0 means none is active.
            if (_archaicAnimTickId != 0L || capi == null) return;
            _archaicAnimTickId = capi.Event.RegisterGameTickListener(_ =>
            {
                // The listener unregisters itself once the dialog closes or _archaicAnimVisible is
                // false, and resets the id so the next draw can start it again.
                if (!IsOpened() || !_archaicAnimVisible)
                {
                    if (_archaicAnimTickId != 0L)
                    {
                        capi.Event.UnregisterGameTickListener(_archaicAnimTickId);
                        _archaicAnimTickId = 0L;
                    }
                    return;
                }
                RequestRedraw(true);
            }, 100);
        }

        /// <summary>Twinkling 4-point sparkles — the flavour card.</summary>
        private void DrawArchaicGlitter(Context ctx, double x, double y, double w, double h, RGBA color)
        {
            // Each draw marks the animation visible and makes sure the ticker runs, so while
            // Archaic art keeps being drawn, redraws keep coming.
            _archaicAnimVisible = true;
            EnsureArchaicAnimTicker();
            double t = capi.World.ElapsedMilliseconds;
            for (int i = 0; i < 7; i++)
            {
                // Each sparkle is offset in phase by 1.37 radians. With t/700, one full twinkle
                // cycle lasts about 4398 ms.
                double ph = t / 700.0 + i * 1.37;
                double tw = Math.Sin(ph);
                // A sparkle is drawn only while its sine is above 0.15, so each one is hidden for
                // more than half of its cycle.
                if (tw <= 0.15) continue;
                // Positions depend only on the index i, not on time, so sparkles stay in place
                // between frames and only their alpha changes.
                double rx = Frac(Math.Sin(i * 127.1 + 3.7) * 43758.5453);
                double ry = Frac(Math.Sin(i * 311.7 + 9.2) * 28001.8384);
                // Positions are kept to 8%–92% of the width and 12%–88% of the height. For
                // example, rx = 0.5 gives x + 0.5w.
                double sx = x + w * (0.08 + 0.84 * rx);
                double sy = y + h * (0.12 + 0.76 * ry);
                // The radius ranges from scaled(2.0) up to just under scaled(3.8).
                double sr = GuiElement.scaled(2.0 + 1.8 * Frac(Math.Sin(i * 74.7) * 12543.8));
                double a = Math.Min(1.0, tw) * 0.95;
                DrawSparkle(ctx, sx, sy, sr, color.WithAlpha(a));
                // A white core at 35% of the radius is painted over the coloured sparkle.
                DrawSparkle(ctx, sx, sy, sr * 0.35, new RGBA(1, 1, 1, Math.Min(1.0, tw) * 0.9));
            }

        }
        /// <summary>
        /// Returns the fractional part in [0,1), negative inputs included. For example, Frac(-1.25)
        /// = 0.75.
        /// </summary>
        private static double Frac(double v) => v - Math.Floor(v);
        private static void DrawSparkle(Context ctx, double cx, double cy, double r, RGBA color)
        {
            // The path alternates tips at distance r with inner corners at 0.28r on the diagonals,
            // which gives a four-pointed star.
            double inset = r * 0.28;
            ctx.NewPath();
            ctx.MoveTo(cx, cy - r);
            ctx.LineTo(cx + inset, cy - inset);
            ctx.LineTo(cx + r, cy);
            ctx.LineTo(cx + inset, cy + inset);
            ctx.LineTo(cx, cy + r);
            ctx.LineTo(cx - inset, cy + inset);
            ctx.LineTo(cx - r, cy);
            ctx.LineTo(cx - inset, cy - inset);
            ctx.ClosePath();
            color.Apply(ctx);
            ctx.Fill();
        }

        /// <summary>Shared Archaic gold gradient stops (border strokes + bled title text).</summary>
        private static void AddArchaicGradientStops(LinearGradient grad, double alpha = 1.0)
        {
            // The four stops sit at 0, 0.34, 0.67 and 1, and all of them use the given alpha in
            // place of the constants' own alpha.
            grad.AddColorStop(0.0, new Color(ArchaicGradientA.R, ArchaicGradientA.G, ArchaicGradientA.B, alpha));
            grad.AddColorStop(0.34, new Color(ArchaicGradientB.R, ArchaicGradientB.G, ArchaicGradientB.B, alpha));
            grad.AddColorStop(0.67, new Color(ArchaicGradientC.R, ArchaicGradientC.G, ArchaicGradientC.B, alpha));
            grad.AddColorStop(1.0, new Color(ArchaicGradientD.R, ArchaicGradientD.G, ArchaicGradientD.B, alpha));
        }

        private void DrawArchaicCardBackground(Context ctx, double x, double y, double w, double h, double r,
            RGBA fill, double borderAlpha, bool hover, bool pressed)
        {
            _archaicAnimVisible = true;
            EnsureArchaicAnimTicker();
            // Hover lightens each channel by 0.04, capped at 1. Pressed then darkens by 15%, and
            // both can apply: an R of 0.5 becomes 0.54, then 0.459.
            if (hover) fill = new RGBA(Math.Min(1, fill.R + 0.04), Math.Min(1, fill.G + 0.04), Math.Min(1, fill.B + 0.04), fill.A);
            if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, fill);
            // The border gradient runs diagonally from the top-left corner to the bottom-right
            // corner.
            using (var grad = new LinearGradient(x, y, x + w, y + h))
            {
                AddArchaicGradientStops(grad, borderAlpha);

                ctx.SetSource(grad);
                ctx.LineWidth = GuiElement.scaled(1);
                // The half-pixel inset and the width and height reduced by 1 keep the 1-unit
                // stroke inside the card bounds.
                ArcanumGuiTheme.RoundedRectPath(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r);
                ctx.Stroke();
            }

            ArcanumGuiTheme.DrawInnerHighlight(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r);
        }

        private void DrawArchaicText(Context ctx, string text, double x, double baseline, double maxWidth)
        {
            // Gradient-filled glyphs = "bleeding" ink in the gold frame colors.
            _archaicAnimVisible = true;
            EnsureArchaicAnimTicker();
            // Save and Restore keep the glyph clip from affecting later drawing.
            ctx.Save();
            ctx.MoveTo(x, baseline);
            ctx.TextPath(text);
            ctx.Clip();
            // The gradient spans at least scaled(8) in width, so a zero maxWidth still gives a
            // usable gradient.
            using (var grad = new LinearGradient(x, baseline - GuiElement.scaled(12),
                                                         x + Math.Max(maxWidth, GuiElement.scaled(8)),
                                                         baseline + GuiElement.scaled(4)))
            {
                AddArchaicGradientStops(grad);
                ctx.SetSource(grad);
                // The filled rectangle reaches from 14 above the baseline to 6 below it, but only
                // the clipped glyph shapes receive paint.
                ctx.Rectangle(x - 1, baseline - GuiElement.scaled(14), maxWidth + 2, GuiElement.scaled(20));
                ctx.Fill();
            }
            ctx.Restore();
        }

        private void DrawArchaicTextLines(Context ctx, IReadOnlyList<string> lines,
            double centerX, double startY, double lineH, double width)
        {
            // Single gradient pass across all lines.
            _archaicAnimVisible = true;
            EnsureArchaicAnimTicker();
            ctx.Save();
            // Each line is centred on its own measured width. All glyph paths are gathered before
            // one Clip, so a single gradient covers every line.
            for (int i = 0; i < lines.Count; i++)
            {
                double tw = GetTextWidth(ctx, lines[i]);
                ctx.MoveTo(centerX - tw / 2, startY + i * lineH);
                ctx.TextPath(lines[i]);
            }
            ctx.Clip();
            using (var grad = new LinearGradient(centerX - width / 2, startY - GuiElement.scaled(10),
                                                         centerX + width / 2,
                                                         startY + (lines.Count - 1) * lineH + GuiElement.scaled(4)))
            {
                AddArchaicGradientStops(grad);
                ctx.SetSource(grad);
                // The height covers the first line's ascent down to the last line's baseline plus
                // a small margin.
                ctx.Rectangle(centerX - width / 2, startY - GuiElement.scaled(14), width,
                    (lines.Count - 1) * lineH + GuiElement.scaled(20));
                ctx.Fill();
            }
            ctx.Restore();
        }

        /// <summary>
        /// Applies the same hover and press adjustments as the Archaic background, but with a
        /// two-stop gradient and without starting the animation ticker.
        /// </summary>
        private static void DrawMythicCardBackground(Context ctx, double x, double y, double w, double h, double r,
            RGBA fill, double borderAlpha, bool hover, bool pressed)
        {
            if (hover) fill = new RGBA(Math.Min(1, fill.R + 0.04), Math.Min(1, fill.G + 0.04), Math.Min(1, fill.B + 0.04), fill.A);
            if (pressed) fill = new RGBA(fill.R * 0.85, fill.G * 0.85, fill.B * 0.85, fill.A);

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, r, fill);
            using (var grad = new LinearGradient(x, y, x + w, y + h))
            {
                grad.AddColorStop(0, new Color(MythicGradientFrom.R, MythicGradientFrom.G, MythicGradientFrom.B, borderAlpha));
                grad.AddColorStop(1, new Color(MythicGradientTo.R, MythicGradientTo.G, MythicGradientTo.B, borderAlpha));
                ctx.SetSource(grad);
                ctx.LineWidth = GuiElement.scaled(1);
                ArcanumGuiTheme.RoundedRectPath(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r);
                ctx.Stroke();
            }

            ArcanumGuiTheme.DrawInnerHighlight(ctx, x + 0.5, y + 0.5, w - 1, h - 1, r);
        }

        private void DrawOverviewHoverOverlay(Context ctx, ElementBounds bounds, int slot)
        {
            // A card counts as hovered when the warming flag is set for slot 0, or on tab 0 when
            // the hover key matches "tab:0:card:" plus the slot number.
            bool hovered = (_warmingOverviewHover && slot == 0) || (curTab == 0 && _lastHoverKey == $"tab:0:card:{slot}");
            // A slot with no recorded bounds draws nothing.
            if (!hovered || slot >= _cardBounds.Count) return;
            var (x, y, cw, ch) = _cardBounds[slot];
            // _cardBounds holds absolute coordinates, so the dialog's drawX and drawY are
            // subtracted to get coordinates local to this surface.
            double cx = x - bounds.drawX;
            double cy = y - bounds.drawY;
            double cr = GuiElement.scaled(4);
            ArcanumGuiTheme.FillRoundedRect(ctx, cx, cy, cw, ch, cr, new RGBA(0.22, 0.2, 0.17, 0.16));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, cx + 0.5, cy + 0.5, cw - 1, ch - 1, cr);
        }

        private string LF(string key, string fallback)
        {
            string value = L(key);
            // Falls back when the translation is blank or the lookup returned the key unchanged.
            return string.IsNullOrWhiteSpace(value) || value.Equals(key, StringComparison.OrdinalIgnoreCase) ? fallback : value;
        }

        private void DrawOverviewSectionHeader(Context ctx, double x, double y, double w, string text, RGBA accent)
        {
            // Uses a bold 10-point scaled font in a fixed grey, places the baseline 10 scaled
            // units below y, and truncates the text to w, with null drawn as an empty string.
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(10.0));
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.85);
            ctx.MoveTo(x, y + GuiElement.scaled(10));
            ctx.ShowText(TruncateText(ctx, text ?? "", w));
        }
    }
}
