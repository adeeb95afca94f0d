/*
 * Draws parts of the player profile dialog with Cairo: pinned achievement showcase slots, stat
 * tiles, and the overview's recent-events feed, and it prepares the data these need. Death causes
 * and profile events come from strings in the server packet's custom data. Achievement unlocks
 * come from the achievement system's display state. BuildFeedEvents merges both sources into one
 * newest-first list, and DrawEventFeed lays that list out in two columns. The quest helpers reduce
 * an active quest's HTML-like progress text to plain lines and size the expanded quest body from
 * the line count. Each drawing step sets its own font, size and colour before showing text.
 */
using Cairo;
using Vintagestory.API;
using Vintagestory.API.MathTools;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest;
using VsQuest.Quests;
using VsQuest.Achievements;
using VsQuest.Unlock;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Text.RegularExpressions;
using VsQuest.Gui.Icons.Glyphs;
using VsQuest.Unlock.Rewards;
using VsQuest.Core;
using ArcanumLib.Gui.Theme;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        // ------------------------------------------------------------------
        // Showcase achievement slot
        // ------------------------------------------------------------------
        private void DrawShowcaseSlot(
            Cairo.Context ctx,
            VsQuest.Achievements.AchievementSystem achSystem,
            string achId,
            double slotX, double slotY,
            double slotW, double slotH)
        {
            double r2 = GuiElement.scaled(4);
            // Hover and press state are computed from the slot rectangle before any branch, so
            // both the empty and the filled slot react to the pointer.
            bool hovered = IsHovering(slotX, slotY, slotW, slotH);
            bool pressed = IsPressed(slotX, slotY, slotW, slotH);

            // A missing achievement system or a blank id both render as an empty placeholder and
            // return early; nothing below runs for them.
            if (achSystem == null || string.IsNullOrWhiteSpace(achId))
            {
                // Empty slot
                var border = ArcanumGuiTheme.BorderSilver;
                // On hover the placeholder border brightens from alpha 0.15 to 0.3, and the fill
                // darkens less.
                var emptyStroke = border.WithAlpha(hovered ? 0.3 : 0.15);
                var emptyFill = hovered
                    ? new ArcanumLib.Gui.Theme.RGBA(0.12, 0.11, 0.09, 0.45)
                    : new ArcanumLib.Gui.Theme.RGBA(0.10, 0.09, 0.08, 0.35);
                ArcanumGuiTheme.FillRoundedRect(ctx, slotX, slotY, slotW, slotH, r2, emptyFill);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, slotX + 0.5, slotY + 0.5, slotW - 1, slotH - 1, r2, emptyStroke, GuiElement.scaled(1));

                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(9.5));
                ctx.SetSourceRGBA(0.50, 0.47, 0.43, 0.65);
                // Someone viewing another profile sees a plain empty label; the owner sees a hint
                // with a built-in fallback text.
                string emptyText = IsViewingOtherProfile
                    ? L("brinevan:profile-achievements-showcase-empty")
                    : LF("brinevan:profile-achievements-showcase-empty-hint", "Закрепите достижение во вкладке «Достижения»");
                var emptyLines = PlayerProfileDrawing.WrapText(ctx, emptyText, slotW - GuiElement.scaled(16));
                // At most two wrapped lines fit the placeholder; any further lines are dropped.
                if (emptyLines.Count > 2) emptyLines = emptyLines.GetRange(0, 2);
                double emptyLineH = GuiElement.scaled(12);
                // Centres the text block vertically. The first baseline goes half of the extra
                // line heights above the middle, then 3 lower. Example: two lines at 12 give the
                // middle minus 6 plus 3, i.e. 3 above the middle.
                double emptyY = slotY + slotH / 2 - (emptyLines.Count - 1) * emptyLineH / 2 + GuiElement.scaled(3);
                foreach (string line in emptyLines)
                {
                    ctx.MoveTo(slotX + (slotW - GetTextWidth(ctx, line)) / 2, emptyY);
                    ctx.ShowText(line);
                    emptyY += emptyLineH;
                }
                return;
            }

            // The raw id stays the title, with rarity 0, when the client catalog has no definition
            // for it.
            string displayTitle = achId;
            int rarity = 0;
            // Resolve tier-aware title and rarity.
            if (achSystem.ClientCatalog.TryGetValue(achId, out var def))
            {
                rarity = def.rarity;
                var displayTier = GetDisplayTier(achSystem);
                // The tier override applies only to a tiered definition with a non-empty tier list
                // and a display tier index inside that list. A tier with a blank label falls back
                // to the definition title, or to the id.
                if (def.hasTiers && def.tierDefs != null && def.tierDefs.Count > 0 &&
                    displayTier.TryGetValue(achId, out int ti) && ti >= 0 && ti < def.tierDefs.Count)
                {
                    rarity = def.tierDefs[ti].rarity;
                    string tierLabel = def.tierDefs[ti].label;
                    displayTitle = LocalizationUtils.GetSafe(string.IsNullOrWhiteSpace(tierLabel) ? (def.title ?? achId) : tierLabel);
                }
                else
                {
                    displayTitle = LocalizationUtils.GetSafe(def.title ?? achId);
                }
                // When localization gives nothing, or gives back the id itself, a formatted form
                // of the id is shown instead.
                if (string.IsNullOrWhiteSpace(displayTitle) || displayTitle.Equals(achId, StringComparison.OrdinalIgnoreCase))
                    displayTitle = PlayerProfileDrawing.FormatRawBossName(achId);
            }

            var rc = PlayerProfileDrawing.GetRarityColor(rarity);
            // Rarity 6 and rarity 5 get their own card backgrounds and title styles; every other
            // rarity uses the common card tinted with its rarity colour.
            bool isArchaic = rarity == 6;
            bool isMythic  = rarity == 5;
            double borderAlpha        = hovered ? 0.75 : 0.45;
            if (isArchaic)
            {
                // p swings between 0 and 1 with elapsed time, one cycle every 2π×350 ms, about 2.2
                // s. The border alpha therefore pulses between 0.45 and 0.80 and needs redraws to
                // animate.
                double p = 0.5 + 0.5 * Math.Sin(capi.World.ElapsedMilliseconds / 350.0);
                borderAlpha = 0.45 + 0.35 * p;
            }

            // The fill is the rarity colour darkened to 12% of its channels, or 16% while hovered.
            var slotFillTop = hovered
                ? new ArcanumLib.Gui.Theme.RGBA(rc.R * 0.16, rc.G * 0.16, rc.B * 0.16, 0.6)
                : new ArcanumLib.Gui.Theme.RGBA(rc.R * 0.12, rc.G * 0.12, rc.B * 0.12, 0.5);

            if (isArchaic)
                DrawArchaicCardBackground(ctx, slotX, slotY, slotW, slotH, r2, slotFillTop, borderAlpha, hovered, pressed);
            else if (isMythic)
                DrawMythicCardBackground(ctx, slotX, slotY, slotW, slotH, r2, slotFillTop, borderAlpha, hovered, pressed);
            else
                PlayerProfileDrawing.DrawCardBackground(ctx, slotX, slotY, slotW, slotH, r2,
                    slotFillTop, rc.WithAlpha(borderAlpha), hovered, pressed);

            // Glitter is drawn after the background and before the title, so the text stays on top
            // of it.
            if (isArchaic)
                DrawArchaicGlitter(ctx, slotX, slotY, slotW, slotH, rc);

            // Title text
            bool bigTitle = slotH >= GuiElement.scaled(76);
            // Slots at least 76 scaled units tall count as big: the title gets a larger font, a
            // wider side margin, taller lines and up to three lines instead of two.
            ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(bigTitle ? 14 : 11));
            double textMaxW = slotW - GuiElement.scaled(bigTitle ? 20 : 16);
            var titleLines = PlayerProfileDrawing.WrapText(ctx, displayTitle, textMaxW);
            // If wrapping yields no lines, the whole title is used as one line so the slot is
            // never left blank.
            if (titleLines.Count == 0) titleLines.Add(displayTitle);
            int titleMaxLines = bigTitle ? 3 : 2;
            if (titleLines.Count > titleMaxLines)
                titleLines = titleLines.GetRange(0, titleMaxLines);

            double titleLineH = GuiElement.scaled(bigTitle ? 17 : 13);
            // Uses the same centring rule as the placeholder, with a 4-unit downward nudge.
            double titleCenterY = slotY + slotH / 2 - (titleLines.Count - 1) * titleLineH / 2 + GuiElement.scaled(4);

            if (isArchaic)
            {
                DrawArchaicTextLines(ctx, titleLines, slotX + slotW / 2, titleCenterY, titleLineH, textMaxW);
            }
            else if (isMythic)
            {
                // The mythic title fills a gradient through the text shape. All line outlines are
                // added to one path and made the clip. Save/Restore drops that clip afterwards so
                // later drawing is not cut to the text.
                ctx.Save();
                // Clears any leftover path so it does not become part of the clip region.
                ctx.NewPath();
                for (int i = 0; i < titleLines.Count; i++)
                {
                    ctx.MoveTo(slotX + (slotW - GetTextWidth(ctx, titleLines[i])) / 2,
                               titleCenterY + i * titleLineH);
                    ctx.TextPath(titleLines[i]);
                }
                ctx.Clip();
                // The gradient runs from 10 above the first baseline to 2 below the last, top
                // colour to bottom colour. Glyph parts outside that span take the end colours.
                using var titleGrad = new LinearGradient(slotX,
                    titleCenterY - GuiElement.scaled(10),
                    slotX,
                    titleCenterY + (titleLines.Count - 1) * titleLineH + GuiElement.scaled(2));
                titleGrad.AddColorStop(0, MythicGradientFrom);
                titleGrad.AddColorStop(1, MythicGradientTo);
                ctx.SetSource(titleGrad);
                // The filled rectangle spans the full slot width, from 12 above the first baseline
                // to 4 below the last, which covers every clipped glyph.
                ctx.Rectangle(slotX, titleCenterY - GuiElement.scaled(12),
                    slotW, (titleLines.Count - 1) * titleLineH + GuiElement.scaled(16));
                ctx.Fill();
                ctx.Restore();
            }
            else
            {
                // Other rarities draw each line centred in the opaque rarity colour, stepping the
                // baseline down by the line height.
                ctx.SetSourceRGBA(rc.R, rc.G, rc.B, 1.0);
                foreach (string line in titleLines)
                {
                    ctx.MoveTo(slotX + (slotW - GetTextWidth(ctx, line)) / 2, titleCenterY);
                    ctx.ShowText(line);
                    titleCenterY += titleLineH;
                }
            }

            // Unpin hint on hover — only for self profile
            if (!hovered) return;

            // The code below runs only while hovered. Another player's profile gets a description
            // tooltip instead of the unpin hint.
            if (IsViewingOtherProfile)
            {
                // For other profiles show an achievement description tooltip instead
                string slotDesc = def != null ? LocalizationUtils.GetSafe(def.description ?? "") : "";
                // The tooltip appears only if the localized description is non-blank and differs
                // from the raw description value, so text that did not translate is not shown. A
                // non-blank slotDesc implies def is non-null. Coordinates are made relative to the
                // content origin.
                if (!string.IsNullOrWhiteSpace(slotDesc) && !slotDesc.Equals(def.description, StringComparison.OrdinalIgnoreCase))
                    SetTooltip(slotDesc, slotX - contentDrawX, slotY + slotH - contentDrawY);
                return;
            }

            ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(9));
            ctx.SetSourceRGBA(0.60, 0.57, 0.53, 0.70);
            // The unpin hint is truncated to the slot width minus 12 and drawn 6 above the slot's
            // bottom edge, over the lower part of the card.
            string hint = TruncateText(ctx, L("brinevan:profile-achievements-unpin-hint"), slotW - GuiElement.scaled(12));
            ctx.MoveTo(slotX + (slotW - GetTextWidth(ctx, hint)) / 2,
                       slotY + slotH - GuiElement.scaled(6));
            ctx.ShowText(hint);
        }

        // ------------------------------------------------------------------
        // Stat tile drawer: glyph badge + value + label
        // ------------------------------------------------------------------
        private void DrawStatTile(
            Cairo.Context ctx,
            double x, double y, double w, double h,
            Action<Cairo.Context, double, double, double, ArcanumLib.Gui.Theme.RGBA> iconDrawer,
            string value,
            string label,
            ArcanumLib.Gui.Theme.RGBA accent,
            string subValue = null)
        {
            double cornerR = GuiElement.scaled(4);
            var tileFill = new ArcanumLib.Gui.Theme.RGBA(0.15, 0.13, 0.11, 0.46);
            var tileFillBot = new ArcanumLib.Gui.Theme.RGBA(0.09, 0.08, 0.07, 0.44);
            var tileStroke = ArcanumGuiTheme.BorderSilver.WithAlpha(0.16);
            // A gradient card with a faint border, then an inner highlight inset by half a pixel
            // so it sits inside the stroke.
            ArcanumGuiTheme.DrawCardBackground(ctx, x, y, w, h, cornerR, tileFill, tileFillBot, tileStroke, GuiElement.scaled(1));
            ArcanumGuiTheme.DrawInnerHighlight(ctx, x + 0.5, y + 0.5, w - 1, h - 1, cornerR, 0.05);

            // Icon badge centered at left
            double badgeR = Math.Min(h * 0.24, GuiElement.scaled(10));
            // The badge radius is the smaller of 24% of the tile height and 10 scaled; e.g. h=30
            // gives 7.2. The centre sits 12 plus the radius from the left edge, at the tile's
            // vertical middle.
            double badgeCx = x + GuiElement.scaled(12) + badgeR;
            var badgeColor = StatIconColor;
            // The caller's drawer paints the icon at that centre and radius in the shared stat
            // icon colour.
            iconDrawer(ctx, badgeCx, y + h / 2, badgeR, badgeColor);

            // Text columns
            double textLeft = badgeCx + badgeR + GuiElement.scaled(10);
            // The text column runs from 10 right of the badge to 8 before the tile's right edge;
            // label and value are each truncated to this width.
            double maxW = x + w - GuiElement.scaled(8) - textLeft;

            ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(9));
            ctx.SetSourceRGBA(0.60, 0.57, 0.53, 0.85);
            // The label baseline sits 3 above the middle and the value baseline 11 below it, so
            // the label reads above the larger value.
            ctx.MoveTo(textLeft, y + h / 2 - GuiElement.scaled(3));
            ctx.ShowText(TruncateText(ctx, label ?? "", maxW));

            ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(0.95, 0.92, 0.88, 1.0);
            string display = TruncateText(ctx, value ?? "", maxW);
            ctx.MoveTo(textLeft, y + h / 2 + GuiElement.scaled(11));
            ctx.ShowText(display);

            // An optional sub-value follows the value on the same baseline with a 6-unit gap. vw
            // is measured while the value font is still selected, so this order matters. The
            // sub-value is truncated to the width that remains.
            if (!string.IsNullOrWhiteSpace(subValue))
            {
                double vw = GetTextWidth(ctx, display) + GuiElement.scaled(6);
                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(9.5));
                ctx.SetSourceRGBA(0.62, 0.59, 0.55, 0.85);
                ctx.MoveTo(textLeft + vw, y + h / 2 + GuiElement.scaled(11));
                ctx.ShowText(TruncateText(ctx, subValue, maxW - vw));
            }
        }

        // ------------------------------------------------------------------
        // Death causes — parsing + names for overview tab
        // ------------------------------------------------------------------
        private (string Name, int Count)? GetNemesis()
        {
            // The list arrives sorted by count, highest first. The first count under 3 ends the
            // search, since no later entry can be higher. Example: fall=7, entity:wolf=5 returns
            // the wolf with 5, and fall is skipped as it is not an entity.
            foreach (var c in ParseDeathCauses())
            {
                if (c.Count < 3) break;
                if (c.Key.StartsWith("entity:", StringComparison.OrdinalIgnoreCase))
                    return (DeathCauseName(c.Key), c.Count);
            }
            return null;
        }

        private List<(string Key, int Count)> ParseDeathCauses()
        {
            var causes = new List<(string, int)>();
            // A missing packet, missing custom data, missing key or blank value each yield an
            // empty list.
            if (_serverPacket?.CustomData == null || !_serverPacket.CustomData.TryGetValue("deathCauses", out string raw) ||
                string.IsNullOrWhiteSpace(raw)) return causes;
            // Entries are separated by ';' and shaped key=count. The split uses the last '=', so a
            // key may itself contain '='.
            foreach (string part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.LastIndexOf('=');
                // Entries without '=' or with an empty key are skipped.
                if (eq <= 0) continue;
                // Counts that are non-numeric, zero or negative are dropped.
                if (int.TryParse(part.Substring(eq + 1), out int c) && c > 0)
                    causes.Add((part.Substring(0, eq), c));
            }
            // Sorts by count, highest first; GetNemesis relies on this order.
            causes.Sort((a, b) => b.Item2.CompareTo(a.Item2));
            return causes;
        }

        private string DeathCauseName(string key)
        {
            // A blank key yields a fixed placeholder.
            if (string.IsNullOrWhiteSpace(key)) return "???";
            if (key.StartsWith("entity:", StringComparison.OrdinalIgnoreCase))
            {
                // 7 is the length of the "entity:" prefix, leaving the entity code.
                string ent = key.Substring(7);
                string name = MobLocalizationUtils.GetMobDisplayName(ent);
                // The mob's display name is used unless it is blank or still looks like a raw
                // code; then the code is formatted.
                return (!string.IsNullOrWhiteSpace(name) && !PlayerProfileDrawing.LooksLikeRawCode(name))
                    ? name : PlayerProfileDrawing.FormatRawBossName(ent);
            }
            string en;
            // Matching is exact and case-sensitive. Any other key gets the generic fallback text.
            switch (key)
            {
                case "player":    en = "Другие игроки"; break;
                case "fall":      en = "Падение"; break;
                case "drown":     en = "Утопление"; break;
                case "fire":      en = "Огонь"; break;
                case "poison":    en = "Яд"; break;
                case "hunger":    en = "Голод"; break;
                case "frost":     en = "Холод"; break;
                case "explosion": en = "Взрыв"; break;
                case "void":      en = "Бездна"; break;
                case "suicide":   en = "Самоубийство"; break;
                case "block":     en = "Окружение"; break;
                case "weather":   en = "Непогода"; break;
                default:          en = "Неизвестно"; break;
            }
            // The localization key is built from the cause key, and the text from the switch is
            // only the fallback.
            return LF("brinevan:profile-deathcause-" + key, en);
        }

        // ------------------------------------------------------------------
        // Event feed — «Последние события» в обзоре: выдачи достижений
        // и записи profileEvents (firstclear/record/title).
        // ------------------------------------------------------------------
        private List<FeedEvent> BuildFeedEvents(VsQuest.Achievements.AchievementSystem achSystem)
        {
            var events = new List<FeedEvent>();

            // Unlocked achievements → events
            if (achSystem?.ClientCatalog != null)
            {
                // Metadata is made ready first, because the loop looks achievements up in
                // _achievementMetadataById.
                EnsureAchievementMetadata(achSystem);
                var displayAt = GetDisplayUnlockedAt(achSystem);
                var displayUl = GetDisplayUnlocked(achSystem);
                var displayTier = GetDisplayTier(achSystem);
                // Each achievement with a recorded unlock time becomes one event.
                foreach (var kv in displayAt)
                {
                    // Skips entries whose timestamp is zero or negative and entries not marked as
                    // unlocked in the display state.
                    if (kv.Value <= 0 || !displayUl.TryGetValue(kv.Key, out bool u) || !u) continue;

                    // Without metadata the event keeps a formatted id as its title, rarity 0 and
                    // the trophy glyph.
                    string title = PlayerProfileDrawing.FormatRawBossName(kv.Key);
                    int rarity = 0;
                    string glyph = "trophy";

                    if (_achievementMetadataById != null && _achievementMetadataById.TryGetValue(kv.Key, out var meta))
                    {
                        title = meta.title;
                        rarity = meta.definition.rarity;
                        // An icon that does not resolve to a known glyph falls back to the trophy.
                        glyph = ProfileGlyphs.Resolve(meta.definition.icon) ?? "trophy";

                        // Тир-достижения берут редкость и метку текущего тира.
                        var eDef = meta.definition;
                        // Uses the same tier rule as the showcase slot. Here, though, a blank tier
                        // label keeps the metadata title rather than falling back to the
                        // definition title.
                        if (eDef.hasTiers && eDef.tierDefs != null &&
                            displayTier.TryGetValue(kv.Key, out int unlockedTier) &&
                            unlockedTier >= 0 && unlockedTier < eDef.tierDefs.Count)
                        {
                            rarity = eDef.tierDefs[unlockedTier].rarity;
                            if (!string.IsNullOrWhiteSpace(eDef.tierDefs[unlockedTier].label))
                                title = LocalizationUtils.GetSafe(eDef.tierDefs[unlockedTier].label);
                        }
                    }

                    events.Add(new FeedEvent
                    {
                        Ts = kv.Value,
                        Title = title,
                        Glyph = glyph,
                        Color = PlayerProfileDrawing.GetRarityColor(rarity)
                    });
                }
            }

            // Owner event lines from profileEvents customData. Format per
            // line: timestamp|type|payload[|aux]; unknown types are skipped.
            if (_serverPacket?.CustomData != null &&
                _serverPacket.CustomData.TryGetValue("profileEvents", out string rawEvents))
            {
                var neutral = new ArcanumLib.Gui.Theme.RGBA(0.78, 0.75, 0.70, 1.0);
                // Profile events get one neutral colour, unlike achievement events, which are
                // coloured by rarity.
                foreach (string entry in ProfileEventLog.Parse(rawEvents))
                {
                    string[] f = entry.Split('|');
                    // Lines with fewer than three fields or a non-numeric timestamp are ignored.
                    if (f.Length < 3 || !long.TryParse(f[0], out long ts)) continue;

                    string title = null;
                    string glyph = null;
                    switch (f[1])
                    {
                        case "firstclear":
                            title = string.Format(LF("brinevan:profile-feed-firstclear",
                                "Первая победа: {0}"), EncounterKeyLabel(f[2]));
                            glyph = "swords";
                            break;
                        case "record":
                            // The optional fourth field is a time in seconds. When it parses, it
                            // is appended after a dash in formatted form.
                            string timePart = (f.Length > 3 && int.TryParse(f[3], out int sec))
                                ? " — " + PlayerProfileDrawing.FormatTime(sec) : "";
                            title = string.Format(LF("brinevan:profile-feed-record",
                                "Новый рекорд: {0}"), EncounterKeyLabel(f[2])) + timePart;
                            glyph = "stopwatch";
                            break;
                        case "title":
                            // A title event (payload: the title id) takes its text from the title
                            // with that Id, case-sensitive. When no title matches, the formatted
                            // payload is shown instead.
                            var titleEntry = _serverPacket.Titles?.FirstOrDefault(
                                actual => actual.Id == f[2]);
                            string titleName = titleEntry != null
                                ? LocalizationUtils.GetSafe(titleEntry.TitleText ?? f[2])
                                : PlayerProfileDrawing.FormatRawBossName(f[2]);
                            title = string.Format(LF("brinevan:profile-feed-title",
                                "Новый титул: {0}"), titleName);
                            glyph = "crown";
                            break;
                    }
                    // Types the switch does not handle leave the title null and are dropped.
                    if (title != null)
                        events.Add(new FeedEvent { Ts = ts, Title = title, Glyph = glyph, Color = neutral });
                }
            }

            // Achievement and profile events are merged and ordered newest first; DrawEventFeed
            // shows them from the front.
            events.Sort((a, b) => b.Ts.CompareTo(a.Ts));
            return events;
        }

        /// <summary>
        /// Turns an encounter key with a trailing difficulty level ("boss:3")
        /// into "Name T3". Keys without a numeric suffix get no suffix.
        /// </summary>
        private string EncounterKeyLabel(string encounterKey)
        {
            // A blank key yields a fixed placeholder.
            if (string.IsNullOrWhiteSpace(encounterKey)) return "???";

            string bossKey = encounterKey;
            string suffix = "";
            int colon = encounterKey.LastIndexOf(':');
            // Splits at the last colon, and only if the tail is an integer and the colon is not
            // the first character. Example: "a:b:2" gives boss key "a:b" and " T2". "boss:x" keeps
            // the whole key with no suffix.
            if (colon > 0 && int.TryParse(encounterKey.Substring(colon + 1), out int diffLevel))
            {
                bossKey = encounterKey.Substring(0, colon);
                suffix = " T" + diffLevel;
            }

            // Boss lookup ignores case and tolerates null entries. With no match, the formatted
            // key is shown.
            var entry = _serverPacket?.BossEntries?.FirstOrDefault(
                b => string.Equals(b?.BossKey, bossKey, StringComparison.OrdinalIgnoreCase));
            string name = entry != null ? GetBossDisplayName(entry) : PlayerProfileDrawing.FormatRawBossName(bossKey);
            return name + suffix;
        }

        private static string FormatRelativeDate(long unixSeconds)
        {
            // The timestamp is converted to local time. Days are counted between calendar dates,
            // so any time yesterday counts as 1.
            var dt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            int days = (DateTime.Now.Date - dt.Date).Days;
            // Zero or negative day counts, which includes future timestamps, all read as today.
            if (days <= 0)
            {
                string today = LocalizationUtils.GetSafe("brinevan:profile-date-today");
                // A localized result containing ':' is replaced by the built-in word.
                return today.Contains(':') ? "сегодня" : today;
            }
            if (days == 1)
            {
                string y = LocalizationUtils.GetSafe("brinevan:profile-date-yesterday");
                return y.Contains(':') ? "вчера" : y;
            }
            // Anything two or more days old is shown as day.month.two-digit-year.
            return dt.ToString("dd.MM.yy");
        }

        // Высота строки ленты событий.
        private static double FeedRowH => GuiElement.scaled(32);

        /// <summary>
        /// Обзор: лента последних событий — по две колонки карточек.
        /// Событие «сегодня» подсвечивается золотой рамкой.
        /// </summary>
        private void DrawEventFeed(Cairo.Context ctx, VsQuest.Achievements.AchievementSystem achSystem,
            double x, double y, double w, double h)
        {
            DrawOverviewSectionHeader(ctx, x, y, w,
                LF("brinevan:profile-overview-feed", "Последние события"), default);
            // Rows start 16 below the section header's top.
            double top = y + GuiElement.scaled(16);

            var feed = BuildFeedEvents(achSystem);
            // With no events, an italic placeholder line replaces the feed.
            if (feed.Count == 0)
            {
                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Italic, Cairo.FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(10.5));
                ctx.SetSourceRGBA(0.55, 0.52, 0.48, 0.70);
                ctx.MoveTo(x, top + GuiElement.scaled(14));
                ctx.ShowText(TruncateText(ctx,
                    LF("brinevan:profile-overview-feed-empty", "Здесь появятся новые достижения"), w));
                return;
            }

            // Колонки заполняются сверху вниз до низа видимой высоты.
            double colGap = GuiElement.scaled(8);
            double rowGap = GuiElement.scaled(6);
            double colW = (w - colGap) / 2;
            double rowH = FeedRowH;
            // The number of rows per column that fit between top and the bottom of the area.
            // rowGap is added once because the last row needs no gap after it. Example with scale
            // 1 and h=200: (184+6)/38 = 5 rows, so at most 10 events.
            int perCol = Math.Max(0, (int)(((y + h) - top + rowGap) / (rowH + rowGap)));
            // When no row fits, perCol is 0 and visible is 0, so the loop below never divides by
            // zero.
            int visible = Math.Min(feed.Count, perCol * 2);

            double r2 = GuiElement.scaled(4);
            var nowDate = DateTime.Now.Date;
            for (int i = 0; i < visible; i++)
            {
                var ev = feed[i];
                // Fills column by column: with perCol 5, events 0–4 go left and 5–9 go right.
                int col = i / perCol;
                int rowIdx = i % perCol;
                double rx = x + col * (colW + colGap);
                double ry = top + rowIdx * (rowH + rowGap);
                // An event counts as today when its local calendar date equals the current one;
                // such rows get the gold fill, border and date.
                bool today = DateTimeOffset.FromUnixTimeSeconds(ev.Ts).LocalDateTime.Date == nowDate;

                var bg = today
                    ? new ArcanumLib.Gui.Theme.RGBA(0.95, 0.82, 0.45, 0.07)
                    : new ArcanumLib.Gui.Theme.RGBA(0.12, 0.11, 0.09, 0.35);
                ArcanumGuiTheme.FillRoundedRect(ctx, rx, ry, colW, rowH, r2, bg);
                ArcanumGuiTheme.StrokeRoundedRect(ctx, rx + 0.5, ry + 0.5, colW - 1, rowH - 1, r2,
                    today ? new ArcanumLib.Gui.Theme.RGBA(0.95, 0.82, 0.45, 0.30)
                          : ArcanumGuiTheme.BorderSilver.WithAlpha(0.10),
                    GuiElement.scaled(1));

                // Glyph badge
                double gr = GuiElement.scaled(10);
                double gcx = rx + GuiElement.scaled(8) + gr;
                double gcy = ry + rowH / 2;
                // The path is reset so the circle is not joined to earlier geometry. FillPreserve
                // keeps the circle for the stroke that follows.
                ctx.NewPath();
                ctx.Arc(gcx, gcy, gr, 0, 2 * Math.PI);
                ctx.SetSourceRGBA(0.10, 0.09, 0.08, 0.95);
                ctx.FillPreserve();
                ctx.SetSourceRGBA(ev.Color.R, ev.Color.G, ev.Color.B, 0.50);
                ctx.LineWidth = GuiElement.scaled(1);
                ctx.Stroke();

                ctx.SetSourceRGBA(ev.Color.R, ev.Color.G, ev.Color.B, 0.90);
                // The glyph is drawn at 62% of the badge radius so it sits inside the ring.
                ProfileGlyphs.Draw(ctx, ev.Glyph, gcx, gcy, gr * 0.62);

                // Relative date справа; заголовок обрезается перед ней.
                string date = FormatRelativeDate(ev.Ts);
                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal,
                    today ? Cairo.FontWeight.Bold : Cairo.FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(9.5));
                // The date width is measured in its own font before the title font is set. This
                // width right-aligns the date and limits the title.
                double dateW = GetTextWidth(ctx, date);
                if (today) ctx.SetSourceRGBA(0.95, 0.82, 0.45, 0.90);
                else ctx.SetSourceRGBA(0.60, 0.57, 0.53, 0.75);
                ctx.MoveTo(rx + colW - GuiElement.scaled(9) - dateW, gcy + GuiElement.scaled(3.5));
                ctx.ShowText(date);

                // Title
                double tx = gcx + gr + GuiElement.scaled(8);
                ctx.SelectFontFace("sans-serif", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(0.90, 0.87, 0.82, 0.95);
                ctx.MoveTo(tx, gcy + GuiElement.scaled(4));
                // The title is truncated so it ends ContentPad before the date's left edge.
                ctx.ShowText(TruncateText(ctx, ev.Title, rx + colW - GuiElement.scaled(ContentPad) - dateW - tx));
            }
        }

        // ------------------------------------------------------------------
        // Quest drawing helpers
        // ------------------------------------------------------------------

        private static List<string> SplitQuestProgressText(string rawText)
        {
            var lines = new List<string>();
            // A blank input yields no lines.
            if (string.IsNullOrWhiteSpace(rawText)) return lines;

            // The three line-break spellings become newlines before other tags are removed, so the
            // breaks survive.
            string t = rawText.Replace("<br>", "\n", StringComparison.OrdinalIgnoreCase)
                               .Replace("<br/>", "\n", StringComparison.OrdinalIgnoreCase)
                               .Replace("<br />", "\n", StringComparison.OrdinalIgnoreCase);
            // Every other tag becomes a space, and runs of spaces and tabs then collapse to one.
            t = System.Text.RegularExpressions.Regex.Replace(t, "<[^>]+>", " ");
            t = System.Text.RegularExpressions.Regex.Replace(t, "[ \t]+", " ").Trim();

            // Example: "Kill <b>wolves</b><br>3 / 5" becomes the lines "Kill wolves" and "3 / 5".
            // Blank lines and lines that are only "-" are dropped.
            string[] split = t.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in split)
            {
                string trimmed = raw.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                    continue;
                
                // Пропускаем элементы, которые являются только разделителями
                if (trimmed == "-")
                    continue;
                
                lines.Add(trimmed);
            }

            return lines;
        }

        private static bool TryParseObjectiveProgress(string line, out int current, out int total)
        {
            current = 0;
            total = 0;
            if (string.IsNullOrWhiteSpace(line)) return false;

            // The first "a/b" pair is read, spaces around the slash allowed; e.g. "Wolves 3 / 5"
            // gives 3 and 5.
            var m = System.Text.RegularExpressions.Regex.Match(line, @"(\d+)\s*/\s*(\d+)");
            // Success needs a positive total; "0/0" or a number too big for int returns false.
            // current may exceed total.
            if (m.Success && int.TryParse(m.Groups[1].Value, out current) && int.TryParse(m.Groups[2].Value, out total))
                return total > 0;

            return false;
        }

        private static string ExtractQuestProgressOnly(string fullText)
        {
            // A blank input yields an empty string.
            if (string.IsNullOrWhiteSpace(fullText)) return "";
            
            int strongStart = fullText.IndexOf("<strong>", StringComparison.OrdinalIgnoreCase);
            // Without a <strong>…</strong> section the text is returned whole.
            if (strongStart < 0) return fullText;  // Нет секции прогресса, возвращаем как есть
            
            // Ищем конец <strong> тега
            int strongEnd = fullText.IndexOf("</strong>", strongStart, StringComparison.OrdinalIgnoreCase);
            if (strongEnd < 0) return fullText;
            
            // Вырезаем начиная с конца </strong>
            int progressStart = strongEnd + "</strong>".Length;
            
            // Пропускаем возможные <br> в начале
            int brLength = "<br>".Length;
            // Looks for a break after the closing tag, trying <br>, then <br/>, then <br />. The
            // first spelling found is used, and text starts right after it.
            int newlineAfter = fullText.IndexOf("<br>", progressStart, StringComparison.OrdinalIgnoreCase);
            if (newlineAfter < 0) { newlineAfter = fullText.IndexOf("<br/>", progressStart, StringComparison.OrdinalIgnoreCase); brLength = "<br/>".Length; }
            if (newlineAfter < 0) { newlineAfter = fullText.IndexOf("<br />", progressStart, StringComparison.OrdinalIgnoreCase); brLength = "<br />".Length; }
            
            // With no break at all, the content starts right after </strong>.
            int contentStart = (newlineAfter >= 0) ? (newlineAfter + brLength) : progressStart;
            
            return fullText.Substring(contentStart);
        }

        private List<string> GetQuestProgressLines(ActiveQuest q)
        {
            // A null quest yields no lines; otherwise only the part after the bold header is
            // split.
            if (q == null) return new List<string>();
            string progTxt = ExtractQuestProgressOnly(q?.ClientState?.ProgressText ?? "");
            return SplitQuestProgressText(progTxt);
        }

        private double MeasureExpandedQuestHeight(ActiveQuest q)
        {
            var lines = GetQuestProgressLines(q);

            double progLineH    = GuiElement.scaled(22);
            double headerH      = GuiElement.scaled(28);
            double bodyPadding  = GuiElement.scaled(8);
            double progressEmpty = GuiElement.scaled(64);
            // The row height is the header, plus 22 per progress line, plus padding.
            double progressRows  = headerH + lines.Count * progLineH + bodyPadding;

            // With no lines the minimum is 64, otherwise 48. Examples at scale 1: zero lines gives
            // max(64, 36) = 64; one line gives max(48, 58) = 58; three lines give 102.
            double progressH = lines.Count == 0 ? progressEmpty : GuiElement.scaled(48);

            // Keep the body at least as tall as the progress rows.
            return Math.Max(progressH, progressRows);
        }
    }
}
