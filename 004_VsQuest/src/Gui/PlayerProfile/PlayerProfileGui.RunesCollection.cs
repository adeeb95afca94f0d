/*
 * Draws the rune parts of the player profile dialog: single equipment slots and a collection list
 * of rune cards that can be filtered, sorted and scrolled. A slot with index -1 gets a hexagon
 * frame and any other index gets a diamond frame, and each is filled according to ownership, lock
 * and hover state. DrawRunesCollectionPanel reads the rune registry and the displayed rune state,
 * works out which runes are equipped and which are compatible, and draws the filter buttons. It
 * then sorts the filtered runes and passes only the visible rows to DrawRuneCollectionCard. While
 * drawing, it records hit-test rectangles in shared fields (filter buttons, card bounds,
 * scrollbar), clamps the stored scroll offset, and sets a tooltip for whatever is hovered.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Theme;
using System.Text;
using System.Linq;
using VsQuest.Alchemy;
using Cairo;
using Newtonsoft.Json;
using VsQuest;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using TheArcanium.Runtime;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : GuiDialog
    {
        /// <summary>
        /// Draws one slot centred on (cx, cy) with radius r. The frame is the same shape drawn
        /// three times: a wide faint ring, a 2-unit border at r, and a filled interior. An owned
        /// rune that is in the registry gets an icon, and an empty id gets a placeholder. An id
        /// that is set but not owned, or not in the registry, leaves only the frame.
        /// </summary>
        private void DrawRuneSlot(Context ctx, double cx, double cy, double r,
            string? runeId, IReadOnlyDictionary<string, RuneDef>? registry, RuneState? state,
            int slotIndex, bool hover, bool locked = false)
        {
            bool hasRune = !string.IsNullOrWhiteSpace(runeId);
            // Only owned runes get an icon in the slot.
            bool owned = hasRune && state?.Unlocked.IsOwned(runeId!) == true;
            bool isCore = slotIndex == -1;

            // Hexagon glow ring for core slot
            if (isCore)
            {
                // For the fill and the interior, a filled slot takes priority over a locked one.
                // For the border, hover comes first, then filled, then locked, then plain empty,
                // so a hovered locked slot still gets the bright accent border.
                var coreFill = hasRune ? ArcanumGuiTheme.Accent.WithAlpha(0.18) : locked ? ArcanumGuiTheme.TextMuted.WithAlpha(0.08) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.06);
                var coreBorder = hover ? ArcanumGuiTheme.AccentBright.WithAlpha(0.7) :
                                 hasRune ? ArcanumGuiTheme.BorderSilverBright :
                                 locked ? ArcanumGuiTheme.TextMuted.WithAlpha(0.4) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.5);
                var coreInner = hasRune ? ArcanumGuiTheme.SurfaceCard : locked ? ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.3) : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.6);

                // Glow ring
                ctx.Save();
                // The ring is stroked 6 units wide around a hexagon 3 units larger than r, so it
                // covers the band from r to r+6 outside the border. Each pass is wrapped in
                // Save/Restore so its line width and colour do not carry into the next pass.
                DrawHexagon(ctx, cx, cy, r + GuiElement.scaled(3));
                ctx.SetSourceRGBA(coreFill.R, coreFill.G, coreFill.B, coreFill.A);
                ctx.LineWidth = GuiElement.scaled(6);
                ctx.Stroke();
                ctx.Restore();

                // Border
                ctx.Save();
                DrawHexagon(ctx, cx, cy, r);
                ctx.SetSourceRGBA(coreBorder.R, coreBorder.G, coreBorder.B, coreBorder.A);
                ctx.LineWidth = GuiElement.scaled(2);
                ctx.Stroke();
                ctx.Restore();

                // Inner fill
                ctx.Save();
                // The interior edge at r-1.5 sits inside the 2-unit border, which spans r-1 to
                // r+1, so the fill does not cover the border stroke.
                DrawHexagon(ctx, cx, cy, r - GuiElement.scaled(1.5));
                ctx.SetSourceRGBA(coreInner.R, coreInner.G, coreInner.B, coreInner.A);
                ctx.Fill();
                ctx.Restore();
            }
            else
            {
                // Diamond glow ring for shard slots
                var shardFill = hasRune ? ArcanumGuiTheme.Accent.WithAlpha(0.18) : locked ? ArcanumGuiTheme.BorderShadow.WithAlpha(0.04) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.08);
                // Shards use the same priority order as the core slot but with their own tints. A
                // locked shard's interior uses alpha 0.6, which is darker than the 0.3 used for an
                // unlocked empty shard.
                var shardBorder = hover ? ArcanumGuiTheme.AccentBright.WithAlpha(0.7) :
                                   hasRune ? ArcanumGuiTheme.BorderSilverBright :
                                   locked ? ArcanumGuiTheme.BorderShadow.WithAlpha(0.45) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.35);
                var shardInner = hasRune ? ArcanumGuiTheme.SurfaceCard : locked ? ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.6) : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.3);

                // This is the same three-pass frame as the core branch, drawn with DrawDiamond
                // instead of DrawHexagon.
                ctx.Save();
                DrawDiamond(ctx, cx, cy, r + GuiElement.scaled(3));
                ctx.SetSourceRGBA(shardFill.R, shardFill.G, shardFill.B, shardFill.A);
                ctx.LineWidth = GuiElement.scaled(6);
                ctx.Stroke();
                ctx.Restore();

                ctx.Save();
                DrawDiamond(ctx, cx, cy, r);
                ctx.SetSourceRGBA(shardBorder.R, shardBorder.G, shardBorder.B, shardBorder.A);
                ctx.LineWidth = GuiElement.scaled(2);
                ctx.Stroke();
                ctx.Restore();

                ctx.Save();
                DrawDiamond(ctx, cx, cy, r - GuiElement.scaled(1.5));
                ctx.SetSourceRGBA(shardInner.R, shardInner.G, shardInner.B, shardInner.A);
                ctx.Fill();
                ctx.Restore();
            }

            // Rune display — core slot gets a hex icon, shard slots get the initial of the rune name
            if (hasRune && registry != null && registry.TryGetValue(runeId!, out var runeDef) && owned)
            {
                // The attunement colour tints both the core icon and the shard letter, so slots
                // with the same attunement share a hue.
                var acColor = GetAttunementColor(runeDef.Attunement);

                // The core icon is drawn at 65% of r, which keeps it inside the interior fill.
                if (isCore)
                {
                    // Hexagonal rune core icon
                    RuneCoreIconRenderer.DrawCoreIcon(ctx, cx, cy, r * 0.65, runeDef, acColor);
                }
                else
                {
                    // Shard glyph: render the single uppercase letter directly.
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    // The letter size scales with the slot: r = 20 gives a 16-unit font.
                    ctx.SetFontSize(r * 0.8);
                    ctx.SetSourceRGBA(acColor.R, acColor.G, acColor.B, acColor.A);
                    string itemName = GetCachedRuneName(runeDef);
                    // The letter falls back to "?" when the cached name is empty, so a filled
                    // shard slot never shows a blank.
                    string letter = !string.IsNullOrEmpty(itemName) ? itemName[0].ToString().ToUpperInvariant() : "?";
                    var ext = ctx.TextExtents(letter);
                    // The letter is centred horizontally on half its measured width. Its baseline
                    // sits half the glyph height below the centre, raised 2 units, so it looks
                    // vertically centred.
                    ctx.MoveTo(cx - ext.Width / 2, cy + ext.Height / 2 - GuiElement.scaled(2));
                    ctx.ShowText(letter);
                }
            }
            else if (!hasRune)
            {
                // Empty slot: muted "+" for unlocked, a dim horizontal bar for locked.
                if (locked)
                {
                    // A locked empty slot shows a round-capped bar from cx-0.45r to cx+0.45r; for
                    // r = 20 that bar is 18 units long.
                    ctx.Save();
                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.55);
                    ctx.LineWidth = GuiElement.scaled(2);
                    ctx.LineCap = LineCap.Round;
                    double mid = r * 0.45;
                    ctx.MoveTo(cx - mid, cy); ctx.LineTo(cx + mid, cy);
                    ctx.Stroke();
                    ctx.Restore();
                }
                else
                {
                    // An unlocked empty slot shows a "+" at half the radius in size, centred from
                    // its measured extents.
                    ctx.SetFontSize(r * 0.5);
                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.55);
                    var ext = ctx.TextExtents("+");
                    ctx.MoveTo(cx - ext.Width / 2, cy + ext.Height / 2);
                    ctx.ShowText("+");
                }
            }

            // Tooltip on hover
            if (hover && hasRune && registry != null && registry.TryGetValue(runeId!, out var tooltipRune))
            {
                // The tooltip also appears for a rune that is set but not owned, showing level 0.
                // Only owned runes report their stored level, and a null state also gives 0.
                int tooltipLevel = owned ? (state?.GetLevel(runeId!) ?? 0) : 0;
                // The tooltip is anchored at the top-left of the slot's bounding square, moved
                // into content coordinates by subtracting contentDrawX and contentDrawY.
                SetTooltip(BuildRuneTooltip(tooltipRune, tooltipLevel), cx - r - contentDrawX, cy - r - contentDrawY);
            }
        }

        // -------------------------------------------------------------- rune collection

        /// <summary>
        /// Draws the collection browser panel on the right side of the profile page.
        /// Displays the filtered runes from the registry in a scrollable list.
        /// Sort: cores first, then owned, then compatible with the equipped core, then attunement and rarity.
        /// </summary>
        internal void DrawRunesCollectionPanel(Context ctx, double x, double y, double w, double h)
        {
            // Card bounds are cleared first so hit-testing never uses cards from an earlier draw.
            // This holds even when the method returns early below, in which case only the empty
            // background is drawn.
            double pad = GuiElement.scaled(4);
            _runeCardBounds.Clear();

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, pad, ArcanumGuiTheme.SurfaceCard.WithAlpha(0.25));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, pad,
                ArcanumGuiTheme.BorderShadow.WithAlpha(0.3), GuiElement.scaled(1));

            var collectionSystem = GetRuneSystem();
            var stateForDisplay = GetDisplayRuneState();
            var registry = collectionSystem?.Registry;
            // Without a registry nothing beyond the background and frame is drawn, and no filter
            // or scrollbar bounds are updated.
            if (registry == null) return;

            // EnsureRuneLabels must run before any card is drawn, because DrawRuneCollectionCard
            // reads _runeCoreLabel, _runeShardLabel and _runeLockedText with null-forgiving
            // operators.
            EnsureRuneLabels();

            // Equipped core id (for "compatible with equipped core" highlight)
            var equippedCoreId = stateForDisplay?.EquippedCore;

            // Resolve the set of shard ids that are currently equipped so we can highlight/mark them
            var equippedShardIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank entries are skipped, and the case-insensitive set merges ids that differ only
            // in case.
            if (stateForDisplay?.EquippedShards != null)
            {
                foreach (var sid in stateForDisplay.EquippedShards)
                    if (!string.IsNullOrWhiteSpace(sid)) equippedShardIds.Add(sid);
            }
            // Cores that the equipped shards are built for.
            var compatibleIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // compatibleIds collects the CompatibleCore named by each equipped shard. Shards not
            // in the registry, or with no CompatibleCore, add nothing. Later, a core in this set
            // is marked as compatible.
            foreach (var sid in equippedShardIds)
            {
                if (registry.TryGetValue(sid, out var eqShard) && !string.IsNullOrWhiteSpace(eqShard.CompatibleCore))
                    compatibleIds.Add(eqShard.CompatibleCore);
            }

            // ---- Header ----
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 0.9);
            ctx.MoveTo(x + GuiElement.scaled(DialogTopMargin), y + GuiElement.scaled(26));
            ctx.ShowText(L("brinevan:runes-collection"));

            // ---- Filter buttons ----
            string[] filterKeys = { "runes-filter-all", "runes-filter-core", "runes-filter-shard" };
            double filterH = GuiElement.scaled(18);
            double filterY = y + GuiElement.scaled(14);
            double filterX = x + w - GuiElement.scaled(DialogTopMargin);
            // The buttons are laid out right to left from the right inset. Each pass moves filterX
            // left by the button width, draws the button, and then leaves a 6-unit gap. Starting
            // from the last key keeps the keys in array order from left to right.
            for (int fi = filterKeys.Length - 1; fi >= 0; fi--)
            {
                string label = L("brinevan:" + filterKeys[fi]);
                double fw = GetTextWidth(ctx, label) + GuiElement.scaled(14);
                filterX -= fw;
                // This cast depends on the filterKeys order matching the RuneFilterMode values 0,
                // 1 and 2.
                var fMode = (RuneFilterMode)fi;
                bool active = _runeFilterMode == fMode;
                bool hv = IsHovering(filterX, filterY, fw, filterH);
                bool pr = IsPressed(filterX, filterY, fw, filterH);
                PlayerProfileDrawing.DrawPillButton(ctx, filterX, filterY, fw, filterH, label, hv, pr,
                    active ? ArcanumGuiTheme.Accent.WithAlpha(0.35) : new RGBA(0.18, 0.16, 0.14, 0.45));
                // Each row stores x, y, width and height in content coordinates, which is the same
                // space used for tooltip anchors.
                _runeFilterButtonBounds![fi, 0] = filterX - contentDrawX;
                _runeFilterButtonBounds[fi, 1] = filterY - contentDrawY;
                _runeFilterButtonBounds[fi, 2] = fw;
                _runeFilterButtonBounds[fi, 3] = filterH;
                filterX -= GuiElement.scaled(6);
            }

            // ---- Card layout ----
            double listX = y + GuiElement.scaled(40);
            double viewH = h - GuiElement.scaled(40) - GuiElement.scaled(8);
            double cardH = GuiElement.scaled(52);
            double cardGap = GuiElement.scaled(6);
            double cardPad = GuiElement.scaled(8);
            // Each row takes the card height plus the gap, 52 + 6 = 58 units. That figure drives
            // both the scroll range and the visible-row arithmetic.
            double itemH = cardH + cardGap;
            double scrollbarW = GuiElement.scaled(5);

            var displayedRunes = GetFilteredRunes(registry);
            var equippedCoreIdLocal = equippedCoreId;
            var stateLocal = stateForDisplay;

            // Sort: cores first, then owned, then compatible with the equipped core
            displayedRunes = displayedRunes
                .OrderBy(r => r.Type == "core" ? 0 : 1)          // cores first
                .ThenBy(r => stateLocal != null && stateLocal.Unlocked.IsOwned(r.Id) ? 0 : 1)
                .ThenBy(r =>
                {
                    // With no equipped core this key is 0 for every rune. Otherwise, universal
                    // shards and shards built for the equipped core score 0, and every other rune,
                    // cores included, scores 1. OrderBy/ThenBy is stable, so runes tied on every
                    // key keep their filtered order.
                    if (string.IsNullOrEmpty(equippedCoreIdLocal)) return 0;
                    bool isShard = r.Type == "shard";
                    if (isShard && string.IsNullOrWhiteSpace(r.CompatibleCore)) return 0; // universal
                    if (isShard && string.Equals(r.CompatibleCore, equippedCoreIdLocal, StringComparison.OrdinalIgnoreCase)) return 0;
                    return 1;
                })
                // Secondary sort within same bucket: Attunement → Rarity
                .ThenBy(r => r.Attunement)
                .ThenBy(r =>
                {
                    // Rarity ranks legendary as 0, rare as 1, and any other value, including null,
                    // as 2. This is applied after the attunement key.
                    return r.Rarity switch
                    {
                        "legendary" => 0,
                        "rare" => 1,
                        _ => 2,
                    };
                })
                .ToList();

            // Scroll
            double contentH = displayedRunes.Count * itemH;
            // For an empty list, or one that fits in the view, maxScroll is 0; otherwise the range
            // is truncated to a whole number.
            int maxScroll = (int)Math.Max(0, contentH - (viewH));
            // The clamp is written back to _runeScrollOffset, so the stored offset stays valid
            // when the list shrinks, for example after switching filters.
            if (_runeScrollOffset < 0) _runeScrollOffset = 0;
            if (_runeScrollOffset > maxScroll) _runeScrollOffset = maxScroll;
            int scrollOffset = _runeScrollOffset;

            // Clip region for card list
            ctx.Save();
            // The clip keeps partly scrolled cards inside the list area, and the Restore after the
            // loop removes it.
            ctx.Rectangle(x + cardPad, listX, w - cardPad * 2, viewH);
            ctx.Clip();

            // Example at scale 1: 10 runes give contentH = 580. With viewH = 300 and offset 100,
            // firstVisible = floor(100/58) = 1 and lastVisible = min(9, floor(400/58)) = 6.
            int firstVisible = Math.Max(0, (int)Math.Floor(scrollOffset / itemH));
            int lastVisible = Math.Min(displayedRunes.Count - 1, (int)Math.Floor((double)(scrollOffset + viewH) / itemH));
            // The first drawn card can start above the list top, as in listX - 42 for the example,
            // and the clip hides the part that sticks out. An empty list gives lastVisible = -1,
            // so the loop does not run.
            double cardY = listX + (firstVisible * itemH) - scrollOffset;

            for (int i = firstVisible; i <= lastVisible; i++)
            {
                var def = displayedRunes[i];
                bool unlocked = stateForDisplay != null && stateForDisplay.Unlocked.IsOwned(def.Id);
                int level = unlocked ? stateForDisplay!.GetLevel(def.Id) : 0;
                bool isEquipped = IsRuneEquipped(stateForDisplay, def);
                // Only owned, unequipped runes can be compatible. A shard qualifies when a core is
                // equipped and the shard is either universal or built for that core. A core
                // qualifies when some equipped shard names it.
                bool isCompatible = unlocked && !isEquipped &&
                    ((def.Type == "shard" && !string.IsNullOrWhiteSpace(equippedCoreId)
                        && (string.IsNullOrWhiteSpace(def.CompatibleCore)
                        || string.Equals(def.CompatibleCore, equippedCoreId, StringComparison.OrdinalIgnoreCase))) ||
                     (def.Type == "core" && compatibleIds.Contains(def.Id)));
                // A rune is incompatible only when it is an owned, unequipped shard that names a
                // core other than the equipped one. So no card is both compatible and
                // incompatible, and universal shards and cores are never marked incompatible.
                bool isIncompatible = unlocked && !isEquipped
                    && def.Type == "shard"
                    && !string.IsNullOrWhiteSpace(equippedCoreId)
                    && !string.IsNullOrWhiteSpace(def.CompatibleCore)
                    && !string.Equals(def.CompatibleCore, equippedCoreId, StringComparison.OrdinalIgnoreCase);
                // Cards are narrowed by the scrollbar width so they do not run under the
                // scrollbar. Their bounds are recorded in drawing coordinates without removing
                // contentDrawX/Y, unlike the filter bounds.
                DrawRuneCollectionCard(ctx, x + cardPad, cardY, w - cardPad * 2 - scrollbarW, cardH, def, unlocked, level, registry, isEquipped, isCompatible, isIncompatible);
                _runeCardBounds.Add((x + cardPad, cardY, w - cardPad * 2 - scrollbarW, cardH, def.Id));
                cardY += itemH;
            }

            ctx.Restore();

            // Scrollbar draw + store bounds
            if (contentH > viewH)
            {
                // Continuing the example: thumbH = max(20, 300 × 300/580) ≈ 155. thumbT = 100/280
                // ≈ 0.36, which puts the thumb about 52 units below the track top.
                double scX = x + w - cardPad - scrollbarW + GuiElement.scaled(2);
                double scY = listX;
                double scH = viewH;
                double thumbRatio = viewH / contentH;
                double thumbH = Math.Max(GuiElement.scaled(20), scH * thumbRatio);
                double maxScroll2 = contentH - viewH;
                double thumbT = maxScroll2 > 0 ? Math.Min(1.0, Math.Max(0, scrollOffset / maxScroll2)) : 0;
                double thumbY = scY + (scH - thumbH) * thumbT;

                PlayerProfileDrawing.DrawScrollbarVisual(ctx,
                    scX, scY, scrollbarW, scH, scX, thumbY, scrollbarW, thumbH,
                    IsHovering(scX, scY, scrollbarW, scH));

                // The bounds are only set when the content overflows. The tuple carries the track
                // rectangle, the content and view heights, the row height, and the "rune" tag.
                _scrollBarBounds = (scX, scY, scrollbarW, scH, contentH, viewH, itemH, "rune");
            }
        }

        /// <summary>
        /// Draws a single card in the rune collection panel.
        /// Unlocked: shows level. Locked: shows the locked label.
        /// Border: equipped → bright; compatible → green; incompatible → red
        /// </summary>
        private void DrawRuneCollectionCard(Context ctx, double x, double y, double w, double h,
            RuneDef def, bool unlocked, int level, IReadOnlyDictionary<string, RuneDef>? registry = null,
            bool isEquipped = false, bool isCompatible = false, bool isIncompatible = false)
        {
            double cardRadius = GuiElement.scaled(6);

            // Card background
            var cardBg = unlocked
                ? (isEquipped ? ArcanumGuiTheme.SurfaceElevated.WithAlpha(0.65) : ArcanumGuiTheme.SurfaceElevated.WithAlpha(0.45))
                : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.35);
            // The background alpha is 0.65 for equipped runes, 0.45 for owned ones, and the
            // deepest surface at 0.35 for locked ones.
            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, h, cardRadius, cardBg);

            // Border treatment — equipped=bright, compatible=green, incompatible=red, core=gold, else=default
            bool isCore = def.Type == "core";
            var goldColor = new RGBA(0.85, 0.72, 0.35, 1.0);
            var goldDark = new RGBA(0.5, 0.42, 0.20, 1.0);
            // The border is chosen in this order: equipped, compatible, incompatible, owned,
            // locked. Cores use gold for equipped, owned and locked, but the green compatible and
            // red incompatible colours override that.
            var borderColor = isEquipped ? (isCore ? goldColor.WithAlpha(0.9) : ArcanumGuiTheme.AccentBright.WithAlpha(0.8)) :
                              isCompatible ? new RGBA(0.30, 0.75, 0.40, 0.7) :
                              isIncompatible ? new RGBA(0.80, 0.25, 0.25, 0.6) :
                              unlocked ? (isCore ? goldColor.WithAlpha(0.5) : ArcanumGuiTheme.BorderSilver.WithAlpha(0.35)) :
                              (isCore ? goldDark.WithAlpha(0.3) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.25));
            // The three highlighted states draw a 1.5-unit border; every other card uses 1 unit.
            double borderW = (isEquipped || isCompatible || isIncompatible) ? GuiElement.scaled(1.5) : GuiElement.scaled(1);
            // Offsetting by 0.5 and shrinking by 1 keeps the stroke inside the card's rectangle.
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, h - 1, cardRadius, borderColor, borderW);

            // Attunement-colored icon: hexagon for cores, diamond for shards
            double iconX = x + GuiElement.scaled(22);
            // The icon is centred 22 units from the left edge with radius 14, so it covers about
            // x+8 to x+36 and stays clear of the name text at x+44.
            double iconCy = y + h / 2;
            double iconR = GuiElement.scaled(14);
            var attunementColor = GetAttunementColor(def.Attunement);

            // Shape fill
            ctx.Save();
            if (isCore)
                DrawHexagon(ctx, iconX, iconCy, iconR);
            else
                DrawDiamond(ctx, iconX, iconCy, iconR);
            // Locked runes are dimmed by cutting the fill alpha from 0.25 to 0.10, and the outline
            // alpha below from 0.6 to 0.20.
            ctx.SetSourceRGBA(attunementColor.R, attunementColor.G, attunementColor.B, unlocked ? 0.25 : 0.10);
            ctx.Fill();
            ctx.Restore();

            // Shape outline
            ctx.Save();
            if (isCore)
                DrawHexagon(ctx, iconX, iconCy, iconR);
            else
                DrawDiamond(ctx, iconX, iconCy, iconR);
            ctx.SetSourceRGBA(attunementColor.R, attunementColor.G, attunementColor.B, unlocked ? 0.6 : 0.20);
            ctx.LineWidth = GuiElement.scaled(1);
            ctx.Stroke();
            ctx.Restore();

            // Icon content: hexagonal rune core graph for cores, name initial for shards
            if (isCore)
            {
                // The core icon is drawn at 85% of the icon radius, at alpha 0.9 when owned and
                // 0.3 when locked.
                RuneCoreIconRenderer.DrawCoreIcon(ctx, iconX, iconCy, iconR * 0.85, def,
                    attunementColor.WithAlpha(unlocked ? 0.9 : 0.3));
            }
            else
            {
                string itemName = GetCachedRuneName(def);
                // The name is reduced to its uppercase first character. An empty name draws no
                // letter at all, unlike the "?" fallback used in slots.
                if (!string.IsNullOrEmpty(itemName)) itemName = itemName.Substring(0, 1).ToUpperInvariant();
                if (!string.IsNullOrEmpty(itemName))
                {
                    ctx.Save();
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(GuiElement.scaled(11));
                    ctx.SetSourceRGBA(attunementColor.R, attunementColor.G, attunementColor.B, unlocked ? 0.9 : 0.3);
                    var textExt = ctx.TextExtents(itemName);
                    ctx.MoveTo(iconX - textExt.Width / 2, iconCy + textExt.Height / 2 - GuiElement.scaled(1));
                    ctx.ShowText(itemName);
                    ctx.Restore();
                }
            }

            // Rune name
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            ctx.SetSourceRGBA(
                unlocked ? ArcanumGuiTheme.TextPrimary.R : ArcanumGuiTheme.TextDisabled.R,
                unlocked ? ArcanumGuiTheme.TextPrimary.G : ArcanumGuiTheme.TextDisabled.G,
                unlocked ? ArcanumGuiTheme.TextPrimary.B : ArcanumGuiTheme.TextDisabled.B,
                unlocked ? 1.0 : 0.6);
            // The name's baseline is 2 units above the card's middle, and the subtitle's is 10
            // units below it, both starting at x+44.
            string displayName = GetCachedRuneName(def);
            ctx.MoveTo(x + GuiElement.scaled(44), y + h / 2 - GuiElement.scaled(2));
            ctx.ShowText(displayName);

            // Type + compatibility subtitle under name
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(8));
            ctx.SetSourceRGBA(
                ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.5);
            // Any type other than "core" gets the shard label.
            string typeSub = def.Type == "core" ? _runeCoreLabel! : _runeShardLabel!;
            ctx.MoveTo(x + GuiElement.scaled(44), y + h / 2 + GuiElement.scaled(10));
            ctx.ShowText(typeSub);
            // Append compatibility note for shards
            if (def.Type == "shard")
            {
                // The note is the display name of the shard's CompatibleCore looked up in the
                // registry, or "" if that name comes back null. "*" marks a universal shard. The
                // note is placed 6 units after the measured subtitle width.
                string compatNote = !string.IsNullOrWhiteSpace(def.CompatibleCore)
                    ? (GetCachedRuneName(registry?.GetValueOrDefault(def.CompatibleCore)) ?? "")
                    : "*";
                ctx.SetFontSize(GuiElement.scaled(7));
                ctx.SetSourceRGBA(
                    ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.35);
                ctx.MoveTo(x + GuiElement.scaled(44) + ctx.TextExtents(typeSub).Width + GuiElement.scaled(6),
                    y + h / 2 + GuiElement.scaled(10));
                ctx.ShowText(compatNote);
            }

            // Level indicator (if unlocked). maxLevel falls back to 5 for legacy defs.
            if (unlocked)
            {
                // A MaxLevel of 0 or less is treated as 5. A rune whose MaxLevel is 1 shows no
                // level indicator.
                int maxLevel = def.MaxLevel > 0 ? def.MaxLevel : 5;
                if (maxLevel > 1)
                {
                    ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                    ctx.SetFontSize(GuiElement.scaled(10));
                    ctx.SetSourceRGBA(
                        ArcanumGuiTheme.AccentBright.R, ArcanumGuiTheme.AccentBright.G, ArcanumGuiTheme.AccentBright.B, 0.9);
                    // When FormatRuneLevel returns an empty string, nothing is drawn. Otherwise
                    // the text is right-aligned 10 units from the card's right edge.
                    var levelStr = RuneCurrencyRenderer.FormatRuneLevel(level, maxLevel, "");
                    if (!string.IsNullOrEmpty(levelStr))
                    {
                        var textExt = ctx.TextExtents(levelStr);
                        ctx.MoveTo(x + w - textExt.Width - GuiElement.scaled(10),
                            y + h / 2 + GuiElement.scaled(4));
                        ctx.ShowText(levelStr);
                    }
                }
            }
            else
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(8));
                ctx.SetSourceRGBA(
                    ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.5);
                // The locked label uses the same right-aligned anchor as the level text, so it
                // takes the level's place.
                var textExt = ctx.TextExtents(_runeLockedText!);
                ctx.MoveTo(x + w - textExt.Width - GuiElement.scaled(10),
                    y + h / 2 + GuiElement.scaled(4));
                ctx.ShowText(_runeLockedText);
            }

            // Tooltip on hover
            if (IsHovering(x, y, w, h))
            {
                // For a locked card the caller passes level 0, so its tooltip is built at level 0.
                SetTooltip(BuildRuneTooltip(def, level), x - contentDrawX, y - contentDrawY);
            }
        }
    }
}
