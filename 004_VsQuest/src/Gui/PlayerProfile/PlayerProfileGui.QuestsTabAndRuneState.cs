/*
 * Draws the quests tab of a player profile dialog and provides helpers for quest type icons and
 * rune state. The quests tab takes active quests from the server packet when it lists any, and
 * otherwise from local client state. It draws a summary card and two filter pills, then rebuilds a
 * cached list of cards and their heights only when its cache key changes. It draws the visible
 * cards inside a clipped, scrollable area. The rune helpers lazily cache mod system lookups, build
 * a display rune state, sort runes and cache their names, and run a once-per-second redraw
 * listener while an equip cooldown counts down on tab 5.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using VsQuest.Gui.Shared;
using VsQuest.Gui.State;
using VsQuest.Systems.Client;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Paints the whole tab into the Cairo context at origin (x, y), with size w by h. Hit
        /// rectangles for the filter pills are stored relative to that origin, and visible card
        /// rectangles are appended to _cardBounds, so input handling depends on this having run.
        /// </summary>
        private void DrawQuestsTab(Context ctx, double x, double y, double w, double h)
        {
            double pad = GuiElement.scaled(ContentPad);

            // With no packet yet, the lists are empty and the counters are zero, so the summary
            // reads "0 active" and "0/0".
            List<string> completedQuests = _serverPacket?.CompletedQuestIds ?? new List<string>();
            int totalCompletions = _serverPacket?.TotalQuestCompletions ?? 0;
            int totalQuests = _serverPacket?.TotalQuests ?? 0;

            List<ActiveQuest>? activeQuests;
            int activeCount;
            // A non-empty server quest list takes precedence over local client state; an empty or
            // missing list falls through to ClientQuestState on the viewer's own profile, so an
            // empty server list never hides local quests; another player's profile shows none.
            if (_serverPacket?.ActiveQuestsList is not null && _serverPacket.ActiveQuestsList.Count > 0)
            {
                activeQuests = new List<ActiveQuest>();
                foreach (var q in _serverPacket.ActiveQuestsList)
                {
                    // Entries with a blank id are dropped, so activeCount counts only usable
                    // quests and can be lower than the packet list's length.
                    if (string.IsNullOrWhiteSpace(q?.QuestId)) continue;
                    // Only the id and the progress text are carried over from the packet, and a
                    // null progress text becomes an empty string.
                    activeQuests.Add(new ActiveQuest
                    {
                        questId = q.QuestId,
                        ClientState = new ActiveQuestClientState
                        {
                            ProgressText = q.ProgressText ?? ""
                        }
                    });
                }
                activeCount = activeQuests.Count;
            }
            else
            {
                // ClientQuestState may return null here, which is why the count below falls back
                // to 0.
                activeQuests = IsViewingOtherProfile ? new List<ActiveQuest>() : ClientQuestState.GetActiveQuests();
                activeCount = activeQuests?.Count ?? 0;
            }

            // The summary card is 52 scaled units tall. The active count and its label sit at the
            // left, and the completion ratio and its label are right-aligned.
            double summaryH = GuiElement.scaled(52);
            double summaryR = GuiElement.scaled(4);
            ArcanumGuiTheme.FillRoundedRect(ctx, x + pad, y + pad, w - pad * 2, summaryH, summaryR, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.4));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + pad + 0.5, y + pad + 0.5, w - pad * 2 - 1, summaryH - 1, summaryR, ArcanumGuiTheme.BorderSilver.WithAlpha(0.3), GuiElement.scaled(1));

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(ContentPad));
            ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1.0);
            ctx.MoveTo(x + pad + GuiElement.scaled(ContentPad), y + pad + GuiElement.scaled(22));
            ctx.ShowText($"{activeCount}");

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.9);
            ctx.MoveTo(x + pad + GuiElement.scaled(ContentPad), y + pad + GuiElement.scaled(38));
            ctx.ShowText(L("brinevan:profile-quests-active"));

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(ContentPad));
            ctx.SetSourceRGBA(0.95, 0.82, 0.45, 1.0);
            var completedStr = $"{totalCompletions}/{totalQuests}";
            // Right alignment subtracts the measured text width from the inner right edge. The
            // font must already be set to the bold size, or the width will not match what ShowText
            // draws.
            ctx.MoveTo(x + w - pad - GuiElement.scaled(ContentPad) - GetTextWidth(ctx, completedStr), y + pad + GuiElement.scaled(22));
            ctx.ShowText(completedStr);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.9);
            var completedLabel = L("brinevan:profile-quests-completed");
            ctx.MoveTo(x + w - pad - GuiElement.scaled(ContentPad) - GetTextWidth(ctx, completedLabel), y + pad + GuiElement.scaled(38));
            ctx.ShowText(completedLabel);

            // Each index fi is cast straight to QuestFilterMode, so this label order must follow
            // the enum's numeric order. Index 0 is the Active filter that is tested below.
            var filterLabels = new[] { "profile-quests-filter-active", "profile-quests-filter-completed" };
            double pillH = GuiElement.scaled(20);
            double pillY = y + pad + summaryH + GuiElement.scaled(6);
            double px = x + pad;
            for (int fi = 0; fi < filterLabels.Length; fi++)
            {
                var label = L("brinevan:" + filterLabels[fi]);
                double pillW = GetTextWidth(ctx, label) + GuiElement.scaled(ContentPad);
                var fm = (QuestFilterMode)fi;
                bool fSel = _questFilterMode == fm;
                bool fHov = IsHovering(px, pillY, pillW, pillH);
                bool fPrs = IsPressed(px, pillY, pillW, pillH);
                PlayerProfileDrawing.DrawPillButton(ctx, px, pillY, pillW, pillH, label, fHov, fPrs, fSel ? ArcanumGuiTheme.Accent.WithAlpha(0.35) : new RGBA(0.18, 0.16, 0.14, 0.45));
                // Each row of the bounds array holds x, y, width and height, in that order,
                // relative to the tab origin.
                _questFilterButtonBounds[fi, 0] = px - x;
                _questFilterButtonBounds[fi, 1] = pillY - y;
                _questFilterButtonBounds[fi, 2] = pillW;
                _questFilterButtonBounds[fi, 3] = pillH;
                // Pills run left to right, each as wide as its label plus ContentPad, with a
                // 6-scaled gap between them.
                px += pillW + GuiElement.scaled(6);
            }

            double listTop = pillY + pillH;
            double listY = listTop + GuiElement.scaled(8);
            // The list takes whatever height is left below the pills, minus the bottom padding.
            double listH = h - (listY - y) - pad;
            int completedCount = completedQuests.Count;

            // The cache key is the active count, the completed count, the packet reference and the
            // filter. A new packet instance or a count change triggers a rebuild; a change that
            // keeps the same packet and the same counts reuses the old items and heights.
            bool needRebuild = _questItemsCache is null 
                || _questActiveCountCache != activeCount 
                || _questCompletedCountCache != completedCount
                || _questPacketCache != _serverPacket
                || _questFilterModeCache != _questFilterMode;
            if (needRebuild)
            {
                // Each entry is either an active quest, with completedId null, or a completed id,
                // with active null. The isActive flag says which one is set.
                var items = new List<(bool isActive, ActiveQuest? active, string? completedId)>();
                if (_questFilterMode == QuestFilterMode.Active)
                {
                    if (activeQuests != null)
                        foreach (var s in activeQuests) items.Add((true, s, null));
                }
                else
                {
                    foreach (string qid in completedQuests)
                        items.Add((false, null, qid));
                }
                _questItemsCache = items;
                _questActiveCountCache = activeCount;
                _questCompletedCountCache = completedCount;
                _questPacketCache = _serverPacket;
                _questFilterModeCache = _questFilterMode;
                // Active cards are measured to fit their progress lines, and completed cards use
                // the fixed QuestCardH. The summed height sets the scroll range.
                _questCardHeightsCache = new double[items.Count];
                double th = 0;
                for (int ci = 0; ci < items.Count; ci++)
                {
                    if (items[ci].isActive) _questCardHeightsCache[ci] = MeasureExpandedQuestHeight(items[ci].active!);
                    else _questCardHeightsCache[ci] = QuestCardH;
                    th += _questCardHeightsCache[ci];
                }
                _questTotalHCache = th;
            }

            // These caches are always filled by this point, either just now or on an earlier call,
            // hence the null-forgiving operators.
            var items_ = _questItemsCache!;
            var cardHeights = _questCardHeightsCache!;
            double totalH = _questTotalHCache;

            if (items_.Count == 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(DialogTopMargin));
                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 1.0);
                ctx.MoveTo(x + pad + GuiElement.scaled(DialogTopMargin), listY + GuiElement.scaled(DialogTopMargin));
                ctx.ShowText(L("brinevan:profile-quests-none"));
            }
            else
            {
                // The scroll offset is clamped to the range from 0 to maxScroll. For example, with
                // totalH 500 and listH 300, maxScroll is 200, so an offset of 250 becomes 200 and
                // a negative offset becomes 0.
                double maxScroll = Math.Max(0, totalH - listH);
                if (_questScrollOffset < 0) _questScrollOffset = 0;
                if (_questScrollOffset > maxScroll) _questScrollOffset = maxScroll;

                // Clipping to the list rectangle cuts off cards that are partly scrolled out. The
                // Save here must be paired with the Restore after the loop.
                ctx.Save();
                ctx.Rectangle(x + pad, listY, w - pad * 2, listH);
                ctx.Clip();

                double sbW = GuiElement.scaled(5);
                // Card width leaves room for the 5-scaled scrollbar and a 4-scaled gap beside it.
                double cardW = w - pad * 2 - sbW - GuiElement.scaled(4);
                double cardGap = GuiElement.scaled(4);
                double cardY = listY;
                double accumY = 0;
                for (int qi = 0; qi < items_.Count; qi++)
                {
                    var item = items_[qi];
                    double cardH = cardHeights[qi];
                    // A card's top is the summed height of all earlier cards, offset from the list
                    // top and shifted up by the scroll offset.
                    cardY = listY + accumY - _questScrollOffset;
                    accumY += cardH;
                    // Cards wholly above or below the list are skipped. accumY is advanced before
                    // this continue so that later cards keep their positions.
                    if (cardY + cardH < listY || cardY > listY + listH) continue;
                    _cardBounds.Add((x + pad, cardY, cardW, cardH));

                    if (item.isActive)
                    {
                        var quest = item.active;
                        // A null quest still has its bounds recorded above, but nothing is drawn
                        // for it.
                        if (quest == null) continue;
                        string immediateTitle = TryResolveQuestTitle(quest.questId);
                        // The quest system is looked up on first use and kept for later cards and
                        // frames.
                        if (questSystem == null) questSystem = QuestSystemCache.Get(capi);
                        Quest? def = null;
                        // If the id is not in the registry, def stays null and GetQuestType falls
                        // back to the scroll icon.
                        questSystem?.QuestRegistry?.TryGetValue(quest.questId, out def);
                        var qType = GetQuestType(def);

                        // The hit area and the drawn card both drop the bottom 4 scaled units,
                        // which leaves a gap between stacked cards that responds to neither hover
                        // nor press.
                        bool cardHov = IsHovering(x + pad, cardY, cardW, cardH - GuiElement.scaled(4));
                        bool cardPrs = IsPressed(x + pad, cardY, cardW, cardH - GuiElement.scaled(4));
                        PlayerProfileDrawing.DrawCardBackground(ctx, x + pad, cardY, cardW, cardH - GuiElement.scaled(4), cardGap,
                            new RGBA(0.10, 0.14, 0.18, 0.35), new RGBA(0.6, 0.75, 0.9, 0.18), cardHov, cardPrs);
                        if (cardHov) ArcanumGuiTheme.DrawSoftShadow(ctx, x + pad, cardY, cardW, cardH - GuiElement.scaled(4), cardGap, GuiElement.scaled(3), 0.10);

                        // This draws a thin vertical accent strip along the card's left edge. It
                        // is blue for active quests; completed cards use green.
                        ArcanumGuiTheme.FillRoundedRect(ctx,
                            x + pad + GuiElement.scaled(6), cardY + GuiElement.scaled(8),
                            GuiElement.scaled(3), cardH - GuiElement.scaled(4) - GuiElement.scaled(ContentPad),
                            GuiElement.scaled(1.5), new RGBA(0.6, 0.75, 0.9, 0.9));

                        double contentX = x + pad + GuiElement.scaled(20);
                        double textWidth = cardW - GuiElement.scaled(40);

                        double iconSize = GuiElement.scaled(7);
                        double iconCx = x + pad + cardW - GuiElement.scaled(20);
                        double iconCy = cardY + GuiElement.scaled(14);
                        DrawQuestTypeIcon(ctx, qType, iconCx, iconCy, iconSize, new RGBA(0.95, 0.92, 0.88, 0.8));

                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                        ctx.SetFontSize(GuiElement.scaled(13));
                        ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1.0);
                        // The title width is reduced by 60 scaled units so it does not run under
                        // the type icon at the card's right.
                        var champTitle = TruncateText(ctx, immediateTitle, textWidth - GuiElement.scaled(60));
                        ctx.MoveTo(contentX, cardY + GuiElement.scaled(18));
                        ctx.ShowText(champTitle);

                        var progressItems = GetQuestProgressLines(quest);
                        // Progress rows start below the title and each takes 22 scaled units,
                        // whether it is drawn as a bar or as plain text.
                        double lineY = cardY + GuiElement.scaled(28);
                        double progLineH = GuiElement.scaled(22);

                        foreach (var gl in progressItems)
                        {
                            if (TryParseObjectiveProgress(gl, out int cur, out int total))
                            {
                                string objName = gl;
                                // The name is the shortest prefix that comes before the first
                                // "digits/digits". For "- Wolves: 3/5", group 1 is "- Wolves:". It
                                // is trimmed, then the leading "-" and the trailing ":" are
                                // removed, which leaves "Wolves". Without a match, the whole line
                                // is used as the name.
                                var m = Regex.Match(gl, @"(.+?)\s*(\d+)\s*/\s*(\d+)");
                                if (m.Success)
                                {
                                    objName = m.Groups[1].Value.Trim();
                                    if (objName.StartsWith("-")) objName = objName.Substring(1).Trim();
                                    if (objName.EndsWith(":")) objName = objName.Substring(0, objName.Length - 1).Trim();
                                }

                                var nameTrunc = TruncateText(ctx, objName, textWidth);
                                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                                ctx.SetFontSize(GuiElement.scaled(10));
                                ctx.SetSourceRGBA(0.75, 0.78, 0.85, 0.9);
                                ctx.MoveTo(contentX, lineY + GuiElement.scaled(8));
                                ctx.ShowText(nameTrunc);

                                double barY = lineY + GuiElement.scaled(DialogTopMargin);
                                double barW = textWidth - GuiElement.scaled(20);
                                double barH = GuiElement.scaled(4);
                                // The fill is capped at 1. For example, 3/5 gives 0.6 and the text
                                // "3/5". Once cur reaches total, the bar is full and the text is
                                // omitted.
                                double fillPct = Math.Min(1.0, (double)cur / total);
                                string? prText = cur >= total ? null : $"{cur}/{total}";
                                PlayerProfileDrawing.DrawProgressBar(ctx, contentX, barY, barW, barH, barH / 2, fillPct, PlayerProfileDrawing.GetQuestProgressColor(fillPct).WithAlpha(0.85), new RGBA(0.08, 0.07, 0.06, 0.85), prText);

                                lineY += progLineH;
                            }
                            else
                            {
                                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                                ctx.SetFontSize(GuiElement.scaled(10));
                                ctx.SetSourceRGBA(0.65, 0.62, 0.58, 0.85);
                                ctx.MoveTo(contentX, lineY + GuiElement.scaled(8));
                                ctx.ShowText(TruncateText(ctx, gl, textWidth));
                                lineY += progLineH;
                            }
                        }
                    }
                    else
                    {
                        // Entries that are not active were built from a completed id, so it is
                        // never null here.
                        var compTitle = TryResolveQuestTitle(item.completedId!);
                        if (questSystem == null) questSystem = QuestSystemCache.Get(capi);
                        Quest? compDef = null;
                        questSystem?.QuestRegistry?.TryGetValue(item.completedId!, out compDef);
                        var qType = GetQuestType(compDef);

                        bool cardHov = IsHovering(x + pad, cardY, cardW, cardH - GuiElement.scaled(4));
                        bool cardPrs = IsPressed(x + pad, cardY, cardW, cardH - GuiElement.scaled(4));
                        PlayerProfileDrawing.DrawCardBackground(ctx, x + pad, cardY, cardW, cardH - GuiElement.scaled(4), cardGap,
                            new RGBA(0.12, 0.14, 0.10, 0.40), new RGBA(0.45, 0.7, 0.45, 0.25), cardHov, cardPrs);
                        if (cardHov) ArcanumGuiTheme.DrawSoftShadow(ctx, x + pad, cardY, cardW, cardH - GuiElement.scaled(4), cardGap, GuiElement.scaled(3), 0.10);

                        ArcanumGuiTheme.FillRoundedRect(ctx,
                            x + pad + GuiElement.scaled(6), cardY + GuiElement.scaled(8),
                            GuiElement.scaled(3), cardH - GuiElement.scaled(4) - GuiElement.scaled(ContentPad),
                            GuiElement.scaled(1.5), new RGBA(0.55, 0.82, 0.45, 0.9));

                        double compContentX = x + pad + GuiElement.scaled(20);
                        double compTextW = cardW - GuiElement.scaled(40);

                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                        ctx.SetFontSize(GuiElement.scaled(13));
                        ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1.0);
                        var compTrunc = TruncateText(ctx, compTitle, compTextW - GuiElement.scaled(60));
                        ctx.MoveTo(compContentX, cardY + GuiElement.scaled(18));
                        ctx.ShowText(compTrunc);

                        // The "done" badge is a pill, its corner radius half its height. It is
                        // right-aligned DialogTopMargin inside the card and sized to its text plus
                        // 8 scaled units.
                        string doneText = LocalizationUtils.GetSafe("brinevan:profile-seals-ach-done");
                        double dbg = GetTextWidth(ctx, doneText) + GuiElement.scaled(8);
                        double dbh = GuiElement.scaled(13);
                        double dbx = x + pad + cardW - GuiElement.scaled(DialogTopMargin) - dbg;
                        double dby = cardY + GuiElement.scaled(4);
                        ArcanumGuiTheme.FillRoundedRect(ctx, dbx, dby, dbg, dbh, dbh / 2.0, new RGBA(0.10, 0.15, 0.10, 0.5));
                        ArcanumGuiTheme.StrokeRoundedRect(ctx, dbx + 0.5, dby + 0.5, dbg - 1, dbh - 1, dbh / 2.0, new RGBA(0.45, 0.7, 0.45, 0.4), GuiElement.scaled(1));

                        ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                        ctx.SetFontSize(GuiElement.scaled(9));
                        ctx.SetSourceRGBA(0.50, 0.80, 0.50, 0.8);
                        // The text is centred horizontally in the badge, with its baseline set 3
                        // scaled units below the badge's vertical middle.
                        ctx.MoveTo(dbx + (dbg - GetTextWidth(ctx, doneText)) / 2.0, dby + dbh / 2.0 + GuiElement.scaled(3));
                        ctx.ShowText(doneText);
                    }
                }

                ctx.Restore();

                // The scrollbar appears only when the content is taller than the list. It is drawn
                // after Restore, so the list clip does not apply to it.
                if (totalH > listH)
                {
                    double sbX = x + w - pad - sbW;
                    var isHover = IsHovering(sbX, listY, sbW, listH);
                    DrawScrollbar(ctx, sbX, listY, sbW, listH, _questScrollOffset, totalH, listH, isHover, QuestCardH, "quest");
                }
            }
        }

        /// <summary>
        /// A blank id yields "???". Any other id is resolved through the localization key formed by
        /// the id plus "-title".
        /// </summary>
        private string TryResolveQuestTitle(string questId) => string.IsNullOrWhiteSpace(questId) ? "???" : LocalizationUtils.GetSafe(questId + "-title");

        /// <summary>
        /// Counts objectives on the quest itself and on its first stage only; later stages are
        /// ignored. The first nonzero kind wins, in the order kill, gather, place, break, interact,
        /// action. For example, a quest with one gather and one kill objective gets the sword icon.
        /// A null quest, or one with no objectives, gets the scroll icon.
        /// </summary>
        private static QuestTypeIcon GetQuestType(Quest? quest)
        {
            if (quest == null) return QuestTypeIcon.Scroll;
            var stage = quest.HasStages && quest.stages.Count > 0 ? quest.stages[0] : null;
            int kills = (quest.killObjectives?.Count ?? 0) + (stage?.killObjectives?.Count ?? 0);
            int gathers = (quest.gatherObjectives?.Count ?? 0) + (stage?.gatherObjectives?.Count ?? 0);
            int builds = (quest.blockPlaceObjectives?.Count ?? 0) + (stage?.blockPlaceObjectives?.Count ?? 0);
            int mines = (quest.blockBreakObjectives?.Count ?? 0) + (stage?.blockBreakObjectives?.Count ?? 0);
            int interacts = (quest.interactObjectives?.Count ?? 0) + (stage?.interactObjectives?.Count ?? 0);
            int actions = (quest.actionObjectives?.Count ?? 0) + (stage?.actionObjectives?.Count ?? 0);
            if (kills > 0) return QuestTypeIcon.Sword;
            if (gathers > 0) return QuestTypeIcon.Gather;
            if (builds > 0) return QuestTypeIcon.Build;
            if (mines > 0) return QuestTypeIcon.Mine;
            if (interacts > 0) return QuestTypeIcon.Hand;
            if (actions > 0) return QuestTypeIcon.Pin;
            return QuestTypeIcon.Scroll;
        }

        /// <summary>
        /// Sets the source colour and then draws the registered custom icon that matches the type.
        /// The result of TryDraw is not checked, so an icon that fails to draw leaves nothing on
        /// screen, and an enum value not listed here draws nothing.
        /// </summary>
        private static void DrawQuestTypeIcon(Context ctx, QuestTypeIcon type, double cx, double cy, double s, RGBA color)
        {
            ctx.SetSourceRGBA(color.R, color.G, color.B, color.A);
            switch (type)
            {
                case QuestTypeIcon.Sword:
                    CustomIconRegistry.TryDraw("vsquest:profile-sword", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Scroll:
                    CustomIconRegistry.TryDraw("vsquest:profile-scroll", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Gather:
                    CustomIconRegistry.TryDraw("vsquest:profile-bag", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Build:
                    CustomIconRegistry.TryDraw("vsquest:profile-brick", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Mine:
                    CustomIconRegistry.TryDraw("vsquest:profile-pickaxe", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Hand:
                    CustomIconRegistry.TryDraw("vsquest:profile-hand", ctx, cx, cy, s, color);
                    break;
                case QuestTypeIcon.Pin:
                    CustomIconRegistry.TryDraw("vsquest:profile-pin", ctx, cx, cy, s, color);
                    break;
            }
        }

        /// <summary>
        /// Caches the mod system after the first successful lookup. A null result is not cached, so
        /// the lookup is retried on the next call.
        /// </summary>
        private RuneSystem? GetRuneSystem()
        {
            if (_runeSystemRef is not null) return _runeSystemRef;
            _runeSystemRef = capi.ModLoader.GetModSystem<RuneSystem>(true);
            return _runeSystemRef;
        }

        /// <summary>
        /// Uses the same lazy caching as the rune system lookup; a missing HUD settings system is
        /// looked up again on each call.
        /// </summary>
        private ClientHudSettingsSystem? GetHudSettings()
        {
            if (_hudSettings is not null) return _hudSettings;
            _hudSettings = capi.ModLoader.GetModSystem<ClientHudSettingsSystem>(true);
            return _hudSettings;
        }

        /// <summary>
        /// A blank id, or missing HUD settings, counts as not hidden.
        /// </summary>
        private bool IsRuneAbilityHidden(string abilityId)
        {
            if (string.IsNullOrWhiteSpace(abilityId)) return false;
            return GetHudSettings()?.IsRuneAbilityHidden(abilityId) == true;
        }

        /// <summary>
        /// When viewing another profile whose packet carries rune data, a fresh RuneState is built
        /// from that data. Blank ids become null, and shards fill at most 5 slots: extra packet
        /// entries are dropped and missing ones stay null. For unlocked runes only the level is
        /// copied, and a repeated id keeps the last entry. In every other case the local rune
        /// system's client state is returned.
        /// </summary>
        private RuneState? GetDisplayRuneState()
        {
            if (IsViewingOtherProfile && _serverPacket?.RuneState != null)
            {
                var ps = _serverPacket.RuneState;
                var state = new RuneState
                {
                    EquippedCore = string.IsNullOrWhiteSpace(ps.EquippedCore) ? null : ps.EquippedCore,
                    EquippedShards = new string?[5]
                };
                for (int i = 0; i < 5 && i < ps.EquippedShards.Count; i++)
                    state.EquippedShards[i] = string.IsNullOrWhiteSpace(ps.EquippedShards[i]) ? null : ps.EquippedShards[i];
                foreach (var entry in ps.Unlocked)
                    if (!string.IsNullOrWhiteSpace(entry.Id))
                        state.Unlocked[entry.Id] = new RuneProgress { Level = entry.Level };
                return state;
            }
            return GetRuneSystem()?.ClientState;
        }

        /// <summary>
        /// The sorted list is reused while the same registry instance is passed in, compared by
        /// reference. A different dictionary instance triggers a re-sort, while changes inside the
        /// same instance do not. The order is cores before everything else, then by attunement,
        /// then legendary, rare and the rest.
        /// </summary>
        private List<RuneDef> GetCachedSortedRunes(IReadOnlyDictionary<string, RuneDef> registry)
        {
            if (_cachedSortedRunes is not null && ReferenceEquals(_cachedRuneRegistry, registry))
                return _cachedSortedRunes;
            _cachedRuneRegistry = registry;
            _cachedSortedRunes = registry.Values
                .OrderBy(r => r.Type == "core" ? 0 : 1)
                .ThenBy(r => r.Attunement)
                .ThenBy(r =>
                {
                    return r.Rarity switch { "legendary" => 0, "rare" => 1, _ => 2 };
                })
                .ToList();
            return _cachedSortedRunes;
        }

        /// <summary>
        /// Core and Shard filters return new lists. Any other mode returns the cached sorted list
        /// itself, so callers must not modify the result.
        /// </summary>
        private List<RuneDef> GetFilteredRunes(IReadOnlyDictionary<string, RuneDef> registry)
        {
            var sorted = GetCachedSortedRunes(registry);
            return _runeFilterMode switch
            {
                RuneFilterMode.Core => sorted.Where(r => r.Type == "core").ToList(),
                RuneFilterMode.Shard => sorted.Where(r => r.Type == "shard").ToList(),
                _ => sorted
            };
        }

        /// <summary>
        /// Names are cached by rune id, and the cache is cleared whenever rune client state
        /// updates. When NameLangKey is null, the id itself is used as the localization key. A null
        /// def or id yields "???".
        /// </summary>
        private string GetCachedRuneName(RuneDef def)
        {
            if (def?.Id == null) return "???";
            if (_runeNameCache.TryGetValue(def.Id, out var name)) return name;
            name = LocalizationUtils.GetSafe(def.NameLangKey ?? def.Id);
            _runeNameCache[def.Id] = name;
            return name;
        }

        /// <summary>
        /// The null _hasRuneData marks "not yet checked". The first call records whether the rune
        /// registry has entries and then validates the default tab; this runs even while the dialog
        /// is closed. Later steps run only while the dialog is open.
        /// </summary>
        private void OnRuneClientStateUpdated()
        {
            if (!_hasRuneData.HasValue)
            {
                var runeSys = GetRuneSystem();
                _hasRuneData = runeSys?.Registry is not null && runeSys.Registry.Count > 0;
                EnsureValidDefaultTab();
            }
            if (!IsOpened()) return;
            _runeSynergyDirty = true;
            _runeNameCache.Clear();
            RequestRedraw(false);

            var rs = GetRuneSystem();
            int cooldown = rs?.ClientEquipCooldownRemaining ?? 0;
            // At most one tick listener exists at a time, since a nonzero _runeCdTickId blocks
            // registering another. It fires every 1000 ms.
            if (cooldown > 0 && _runeCdTickId == 0 && capi != null)
            {
                _runeCdTickId = capi.Event.RegisterGameTickListener(_ =>
                {
                    // The listener removes itself when the dialog closes or leaves tab 5. It
                    // resets the id to 0 so a later update can register a new one.
                    if (!IsOpened() || curTab != 5)
                    {
                        if (_runeCdTickId != 0)
                        {
                            capi.Event.UnregisterGameTickListener(_runeCdTickId);
                            _runeCdTickId = 0;
                        }
                        return;
                    }

                    var rs2 = GetRuneSystem();
                    int cd = rs2?.ClientEquipCooldownRemaining ?? 0;
                    long syncMs = rs2?.ClientSyncMs ?? 0;
                    long elapsed = capi.World.ElapsedMilliseconds - syncMs;
                    // The remaining cooldown is the synced value minus the whole seconds elapsed
                    // since the sync. For example, a cooldown of 10 with 3500 ms elapsed gives 10
                    // - 3 = 7, and the result never drops below 0.
                    int currentRemaining = Math.Max(0, cd - (int)(elapsed / 1000));

                    if (currentRemaining <= 0)
                    {
                        if (_runeCdTickId != 0)
                        {
                            capi.Event.UnregisterGameTickListener(_runeCdTickId);
                            _runeCdTickId = 0;
                        }
                    }

                    // A redraw is still requested on the tick that unregisters the listener, so
                    // the finished cooldown gets drawn.
                    RequestRedraw(true);
                }, 1000, 0);
            }
        }

        /// <summary>
        /// Returns the index of the first blank shard slot among the first min(array length,
        /// maxAspectSlots) slots, or -1 when all of them are filled. For example, with 5 slots,
        /// maxAspectSlots 3 and slots 0 to 2 filled, it returns -1 even if slot 3 is empty. A null
        /// state or shard array returns 0.
        /// </summary>
        private int FindEmptyShardSlot(RuneState? state, int maxAspectSlots)
        {
            if (state?.EquippedShards == null) return 0;
            for (int i = 0; i < Math.Min(state.EquippedShards.Length, maxAspectSlots); i++)
                if (string.IsNullOrWhiteSpace(state.EquippedShards[i])) return i;
            return -1;
        }

        /// <summary>
        /// Uses the same elapsed-seconds calculation as the tick listener. It returns 0 when no
        /// positive cooldown or sync time has been received, or when there is no client API.
        /// </summary>
        private int GetActualRuneEquipCooldown()
        {
            var rs = GetRuneSystem();
            int syncedCooldown = rs?.ClientEquipCooldownRemaining ?? 0;
            long syncMs = rs?.ClientSyncMs ?? 0;
            if (syncedCooldown <= 0 || syncMs <= 0 || capi == null) return 0;
            long elapsedMs = capi.World.ElapsedMilliseconds - syncMs;
            return Math.Max(0, syncedCooldown - (int)(elapsedMs / 1000));
        }

        /// <summary>
        /// A core is matched against the equipped core only; any other type is searched among the
        /// shard slots. Both comparisons are ordinal and case-sensitive.
        /// </summary>
        private bool IsRuneEquipped(RuneState state, RuneDef def)
        {
            if (state == null || def == null) return false;
            if (def.Type == "core")
                return string.Equals(state.EquippedCore, def.Id, StringComparison.Ordinal);
            if (state.EquippedShards != null)
                return state.EquippedShards.Any(s => string.Equals(s, def.Id, StringComparison.Ordinal));
            return false;
        }
    }
}
