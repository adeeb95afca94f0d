/*
 * Draws a scrollable details view for one rune definition onto a Cairo context, clipped to a
 * rectangle and shifted up by the scroll offset. Draw lays out its sections from top to bottom:
 * the header with icon, name, currency or locked text and a type, attunement and rarity line, then
 * the description, the stat effects, a grid of active ability cards, the awaken cost and the
 * preview of possible shard drops. Each section draws at a running vertical cursor and returns the
 * next free y. Draw returns the total content height, which lets a caller size its scroll range.
 * Ownership, levels, currency, case costs and other definitions all come from the rune system's
 * client state, and a missing link in that chain falls back to locked, level 1 or zero.
 */
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Cairo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using VsQuest.Gui.PlayerProfile;

namespace VsQuest.Gui.Runes
{
    public class RuneDetailsPanel
    {
        private readonly ICoreClientAPI capi;
        /// <summary>
        /// Every lookup through this field uses null-conditional access, so a null system or client
        /// state draws the rune as locked, at level 1 and with zero currency, instead of throwing.
        /// </summary>
        private readonly RuneSystem runeSystem;

        public RuneDetailsPanel(ICoreClientAPI capi, RuneSystem runeSystem)
        {
            this.capi = capi;
            this.runeSystem = runeSystem;
        }

        /// <summary>
        /// The clip is set before the translate, so it stays fixed to the panel's rectangle in
        /// screen space while the content moves up by scrollY. The returned height is measured from
        /// y in content space and so does not depend on scrollY. It returns 0 and draws nothing
        /// when def or ctx is null.
        /// </summary>
        public double Draw(Context ctx, RuneDef def, double x, double y, double w, double h, double scrollY, bool showDrops = true, bool showAwakenCost = true)
        {
            if (def == null || ctx == null) return 0;

            ctx.Save();
            ctx.Rectangle(x, y, w, h);
            ctx.Clip();
            ctx.Translate(0, -scrollY);

            bool unlocked = IsUnlocked(def);
            // Locked runes are always shown at level 1, so their effects and ability timings show
            // the base values.
            int level = unlocked ? (runeSystem?.ClientState?.GetLevel(def.Id) ?? 1) : 1;
            RGBA rarityColor = RuneCurrencyRenderer.GetRuneColor(def, def.Attunement);

            double pad = GuiElement.scaled(8);
            double ux = x;
            double yTop = y;
            double calcW = w;

            // The core icon is drawn centred at one iconSz in from the left and top, so it takes a
            // 2 * iconSz square; the text column and the top of the body both start past that
            // square.
            double iconSz = GuiElement.scaled(32);
            double iconX = ux + iconSz;
            double iconY = yTop + iconSz;
            RuneCoreIconRenderer.DrawCoreIcon(ctx, iconX, iconY, iconSz, def, rarityColor);

            double textX = ux + iconSz * 2 + pad;
            double titleY = yTop + GuiElement.scaled(26);

            string runeName = GetRuneName(def);
            // When the rune is unlocked, this right-aligned text shows the rune's currency name
            // and the amount held rather than a level.
            string levelText = unlocked ? $"{RuneCurrencyRenderer.GetRuneCurrencyName(def)}: {runeSystem?.ClientState?.Unlocked?.GetCurrency(def.Id) ?? 0}" : LocalizationUtils.GetSafeMatching("brinevan:rune-locked", "Locked");

            RGBA nameColor = unlocked ? rarityColor : ArcanumGuiTheme.TextSecondary;
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(18));
            ctx.SetSourceRGBA(nameColor.R, nameColor.G, nameColor.B, unlocked ? 1.0 : 0.85);
            // The name is measured in the 18-unit bold font; the font and colour are then switched
            // so the level text can be measured at 13 units before anything is drawn.
            TextExtents nameExt = ctx.TextExtents(runeName);

            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.9);
            TextExtents levelExt = ctx.TextExtents(levelText);

            // This is the room left for the name once the icon, three paddings and the
            // right-aligned level text are taken out, so a long name is shortened instead of
            // running into the level text.
            double maxNameW = calcW - iconSz * 2 - pad * 3 - levelExt.Width;
            if (nameExt.Width > maxNameW)
            {
                // Ellipsize measures with whatever font is current, so the 18-unit title size has
                // to be restored before the name is trimmed.
                ctx.SetFontSize(GuiElement.scaled(18));
                ctx.SetSourceRGBA(nameColor.R, nameColor.G, nameColor.B, unlocked ? 1.0 : 0.85);
                runeName = Ellipsize(ctx, runeName, maxNameW);
                nameExt = ctx.TextExtents(runeName);
            }

            ctx.SetFontSize(GuiElement.scaled(18));
            ctx.SetSourceRGBA(nameColor.R, nameColor.G, nameColor.B, unlocked ? 1.0 : 0.85);
            ctx.MoveTo(textX, titleY);
            ctx.ShowText(runeName);

            ctx.SetFontSize(GuiElement.scaled(13));
            RGBA levelColor = unlocked ? rarityColor : ArcanumGuiTheme.StatusLocked;
            ctx.SetSourceRGBA(levelColor.R, levelColor.G, levelColor.B, 0.95);
            ctx.MoveTo(ux + calcW - levelExt.Width, titleY);
            ctx.ShowText(levelText);

            string attunementKey = "brinevan:attunement-" + def.Attunement;
            string attunementLabel = LocalizationUtils.GetSafeMatching(attunementKey, def.Attunement);
            // Any rarity other than legendary or rare, including null, gets the Common label. Any
            // type other than "core" is labelled Shard.
            string rarity = def.Rarity switch 
            {
                "legendary" => LocalizationUtils.GetSafeMatching("brinevan:rarity-legendary", "Legendary"),
                "rare" => LocalizationUtils.GetSafeMatching("brinevan:rarity-rare", "Rare"),
                _ => LocalizationUtils.GetSafeMatching("brinevan:rarity-common", "Common")
            };
            string typeLabel = def.Type == "core"
                ? LocalizationUtils.GetSafeMatching("brinevan:runes-core", "Core")
                : LocalizationUtils.GetSafeMatching("brinevan:runes-shard", "Shard");

            ctx.SetFontSize(GuiElement.scaled(11));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.8);
            ctx.MoveTo(textX, titleY + GuiElement.scaled(22));
            ctx.ShowText($"{typeLabel}  |  {attunementLabel}  |  {rarity}");

            double curY = yTop + iconSz * 2 + pad + GuiElement.scaled(4);

            // A rune with no description key looks up an empty key with an empty fallback, and the
            // whitespace check below then skips the block and its 10-unit gap.
            string descLangKey = def.DescriptionLangKey ?? "";
            string descText = LocalizationUtils.GetSafeMatching(descLangKey, "");
            if (!string.IsNullOrWhiteSpace(descText))
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(12));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.9);
                curY = DrawTextBlock(ctx, descText, ux, curY, calcW, GuiElement.scaled(16)) + GuiElement.scaled(10);
            }

            if (def.Effects?.Count > 0)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(11));
                foreach (var effect in def.Effects)
                {
                    // Each effect is shown at the current level and, while below MaxLevel, also at
                    // its max-level value. For example, BaseValue 5, ValuePerLevel 2, level 3 and
                    // MaxLevel 5 give 5 + 2 * 2 = 9 now and 5 + 2 * 4 = 13 at max, followed by the
                    // per-level 2. At or above MaxLevel only the current value is shown.
                    int effLevel = level > 0 ? level : 1;
                    float currentVal = effect.BaseValue + effect.ValuePerLevel * (effLevel - 1);
                    bool isPercent = RuneTooltipHelper.IsPercentStat(effect.Stat);
                    string statDisplay = LocalizationUtils.GetSafeMatching("brinevan:stat-" + effect.Stat, effect.Stat);
                    string valStr = RuneTooltipHelper.FormatStat(currentVal, isPercent);

                    if (effLevel < def.MaxLevel)
                    {
                        float maxVal = effect.BaseValue + effect.ValuePerLevel * (def.MaxLevel - 1);
                        valStr += " → " + RuneTooltipHelper.FormatStat(maxVal, isPercent);
                    }

                    string perStr = effect.ValuePerLevel != 0f ? $" ({RuneTooltipHelper.FormatStat(effect.ValuePerLevel, isPercent)}{LocalizationUtils.GetSafeMatching("brinevan:runes-tooltip-per-level", "/lvl")})" : "";
                    string effLine = $"{statDisplay}: {valStr}{perStr}";
                    
                    ctx.SetSourceRGBA(rarityColor.R, rarityColor.G, rarityColor.B, 0.85);
                    // The bullet dot sits 4 units above curY, next to the baseline of the effect's
                    // first wrapped line; the text is indented 14 units to clear it.
                    ctx.Arc(ux + GuiElement.scaled(5), curY - GuiElement.scaled(4), GuiElement.scaled(3), 0, 2 * Math.PI);
                    ctx.Fill();

                    ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.9);
                    curY = DrawTextBlock(ctx, effLine, ux + GuiElement.scaled(14), curY, calcW - GuiElement.scaled(14), GuiElement.scaled(15));
                }
                curY += GuiElement.scaled(8);
            }

            if (def.ActiveAbilities?.Count > 0)
            {
                curY += GuiElement.scaled(2);
                int total = def.ActiveAbilities.Count;
                // Abilities are laid out in up to three columns of equal width. With five
                // abilities, colW is (calcW - 2 * colGap) / 3, the first row holds three and the
                // second holds two. Because that second row is short, startX centres its 2 * colW
                // + colGap span within calcW.
                int numCols = Math.Min(total, 3);
                double colGap = GuiElement.scaled(14);
                double colW = (calcW - (numCols - 1) * colGap) / numCols;

                int startIdx = 0;
                while (startIdx < total)
                {
                    int rowItems = Math.Min(numCols, total - startIdx);
                    double rowStartY = curY;
                    double rowMaxY = curY;
                    double totalUsedW = rowItems * colW + (rowItems - 1) * colGap;
                    double startX = rowItems < numCols ? (calcW - totalUsedW) / 2.0 : 0;

                    for (int col = 0; col < rowItems; col++)
                    {
                        var ab = def.ActiveAbilities[startIdx + col];
                        double abX = ux + startX + col * (colW + colGap);
                        // Each card reports its own bottom, and the row's height is the tallest of
                        // them, so all cards in a row can be given the same background height.
                        double nextY = DrawAbilityRow(ctx, def, ab, level, abX, curY, colW, rarityColor, isColumn: numCols > 1, drawBottomSeparator: false);
                        rowMaxY = Math.Max(rowMaxY, nextY);
                    }

                    // Draw unified card background behind the actual columns
                    ctx.Save();
                    // DestOver paints under the pixels already drawn, so the card backgrounds can
                    // be added after the ability text and icons have been drawn and measured,
                    // without covering them. Save and Restore keep this operator from affecting
                    // later drawing.
                    ctx.Operator = Operator.DestOver;
                    double borderPad = GuiElement.scaled(4);
                    for (int col = 0; col < rowItems; col++)
                    {
                        double abX = ux + startX + col * (colW + colGap);
                        // Each card is inset by borderPad on both sides within its column, and the
                        // stroke is offset by half a unit to land on pixel centres.
                        double cardX = abX + borderPad;
                        double cardY = rowStartY;
                        double cardW = colW - 2 * borderPad;
                        double cardH = rowMaxY - rowStartY;

                        ArcanumGuiTheme.FillRoundedRect(ctx, cardX, cardY, cardW, cardH, GuiElement.scaled(4), ArcanumGuiTheme.SurfaceCard.WithAlpha(0.18));
                        ArcanumGuiTheme.StrokeRoundedRect(ctx, cardX + 0.5, cardY + 0.5, cardW - 1, cardH - 1, GuiElement.scaled(4), rarityColor.WithAlpha(0.28), GuiElement.scaled(1));
                    }
                    ctx.Restore();

                    curY = rowMaxY + GuiElement.scaled(8);
                    startIdx += rowItems;
                }
            }

            if (showAwakenCost && def.Case != null)
            {
                // A null rune system gives a cost of 0. Any cost of 0 or below is shown as Free in
                // the rarity colour and skips the currency check.
                int awakenCost = runeSystem?.GetCaseCost(def.Id) ?? 0;
                string costLine;
                RGBA costColor;
                if (awakenCost <= 0)
                {
                    costLine = LocalizationUtils.GetSafeMatching("brinevan:rune-awaken-free", "Free");
                    costColor = rarityColor;
                }
                else
                {
                    int have = runeSystem?.ClientState?.Unlocked?.GetCurrency(def.Id) ?? 0;
                    string coreName = RuneCurrencyRenderer.GetRuneCurrencyName(def);
                    // When the player holds too little currency, the line shows the need and the
                    // amount held in the failure colour. Otherwise it shows only the cost.
                    if (have < awakenCost)
                    {
                        string fmt = LocalizationUtils.GetSafeMatching("brinevan:rune-awaken-cost-insufficient", "Not enough: need {0} {1} (have {2})");
                        costLine = string.Format(fmt, awakenCost, coreName, have);
                        costColor = ArcanumGuiTheme.StatusFailed;
                    }
                    else
                    {
                        string fmt = LocalizationUtils.GetSafeMatching("brinevan:rune-awaken-cost", "Awaken cost: {0} {1}");
                        costLine = string.Format(fmt, awakenCost, coreName);
                        costColor = rarityColor;
                    }
                }

                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(13));
                ctx.SetSourceRGBA(costColor.R, costColor.G, costColor.B, 0.95);
                curY = DrawTextBlock(ctx, costLine, ux, curY, calcW, GuiElement.scaled(17)) + GuiElement.scaled(8);
            }

            if (showDrops)
            {
                // The header and the rows are only drawn when at least one shard qualifies, so an
                // empty list leaves no header behind.
                var aspects = GetCaseAspectDefs(def);
                if (aspects.Count > 0)
                {
                    curY = DrawSectionHeader(ctx, ux, curY, calcW, LocalizationUtils.GetSafeMatching("brinevan:rune-case-drop-preview", "Possible drops"), rarityColor, drawBullet: false) + GuiElement.scaled(10);
                    foreach (var ad in aspects)
                    {
                        curY = DrawAspectPreviewRow(ctx, ad, ux, curY, calcW);
                    }
                }
            }

            // 20 units of bottom padding are added so the last section is not flush with the end
            // of the scroll range.
            double contentH = (curY + GuiElement.scaled(20)) - y;
            ctx.Restore();
            return contentH;
        }

        /// <summary>
        /// The header row is a fixed 22 units tall, with the text baseline 6 units above its
        /// bottom. The optional bullet is a small bar beside the baseline, and the text is moved
        /// right 12 units when the bullet is drawn. It returns the y just below the row.
        /// </summary>
        private double DrawSectionHeader(Context ctx, double sx, double sy, double sw, string headerText, RGBA headerColor, bool drawBullet = true)
        {
            double rowH = GuiElement.scaled(22);
            if (drawBullet)
            {
                ctx.SetSourceRGBA(headerColor.R, headerColor.G, headerColor.B, 0.8);
                ctx.Rectangle(sx, sy + rowH - GuiElement.scaled(8), GuiElement.scaled(5), GuiElement.scaled(3));
                ctx.Fill();
            }

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(13));
            ctx.SetSourceRGBA(ArcanumGuiTheme.TextPrimary.R, ArcanumGuiTheme.TextPrimary.G, ArcanumGuiTheme.TextPrimary.B, 1.0);
            ctx.MoveTo(sx + (drawBullet ? GuiElement.scaled(12) : 0), sy + rowH - GuiElement.scaled(6));
            ctx.ShowText(headerText);

            return sy + rowH;
        }

        /// <summary>
        /// Draws one ability card starting at (ax, ay): a round icon on the left, then a column of
        /// name, cooldown and cast line, and description. It returns the lower of the icon bottom
        /// and the text bottom, each plus padding, and adds a 1-unit separator and 6 more units
        /// when drawBottomSeparator is set. Column mode uses smaller padding and a smaller icon.
        /// </summary>
        private double DrawAbilityRow(Context ctx, RuneDef def, RuneActiveAbilityDef ab, int coreLevel, double ax, double ay, double aw, RGBA rowColor, bool isColumn = false, bool drawBottomSeparator = true)
        {
            double pad = isColumn ? GuiElement.scaled(10) : GuiElement.scaled(14);
            double iconR = isColumn ? GuiElement.scaled(22) : GuiElement.scaled(26);
            double textX = ax + pad + iconR * 2 + GuiElement.scaled(12);
            double maxW = aw - (textX - ax) - pad;

            // When abilities come from aspects, only the ability's Locked flag counts. Otherwise a
            // locked ability also opens once the core level reaches UnlockLevel, and an
            // UnlockLevel of 0 or below is treated as 1, so any level opens it.
            bool unlocked = def.AbilitiesFromAspects ? !ab.Locked : (!ab.Locked || (coreLevel >= Math.Max(1, ab.UnlockLevel)));
            string nameStr = LocalizationUtils.GetSafeMatching(ab.NameLangKey ?? "", ab.Id);
            string lockedStr = LocalizationUtils.GetSafeMatching("brinevan:runes-tooltip-locked", "Locked");
            
            // A locked ability on an aspect-driven rune stands for an empty socket: it gets the
            // ring-and-dot icon and the "Free slot" label instead of its own icon and "(Locked)"
            // text.
            bool isEmpty = def.AbilitiesFromAspects && !unlocked;
            string emptyStr = LocalizationUtils.GetSafeMatching("brinevan:runes-free-slot", "Free slot");

            double iconCenterX = ax + pad + iconR;
            double iconCenterY = ay + pad + iconR;

            // Ability Icon
            ctx.Save();
            ctx.SetSourceRGBA(unlocked ? rowColor.R : ArcanumGuiTheme.TextDisabled.R, 
                               unlocked ? rowColor.G : ArcanumGuiTheme.TextDisabled.G, 
                               unlocked ? rowColor.B : ArcanumGuiTheme.TextDisabled.B, 
                               unlocked ? 0.22 : 0.12);
            ctx.Arc(iconCenterX, iconCenterY, iconR, 0, 2 * Math.PI);
            ctx.Fill();
            ctx.SetSourceRGBA(unlocked ? rowColor.R : ArcanumGuiTheme.TextDisabled.R, 
                               unlocked ? rowColor.G : ArcanumGuiTheme.TextDisabled.G, 
                               unlocked ? rowColor.B : ArcanumGuiTheme.TextDisabled.B, 
                               unlocked ? 0.6 : 0.35);
            ctx.LineWidth = GuiElement.scaled(1);
            ctx.Stroke();
            ctx.Restore();

            ctx.Save();
            // Unlocked icons use the row colour with each channel scaled up by 1.15, so the glyph
            // stands out against the tinted disc behind it.
            RGBA iconColor = unlocked ? new RGBA(rowColor.R * 1.15, rowColor.G * 1.15, rowColor.B * 1.15, 0.95) : ArcanumGuiTheme.TextDisabled.WithAlpha(0.55);
            ctx.SetSourceRGBA(iconColor.R, iconColor.G, iconColor.B, iconColor.A);
            ctx.LineCap = LineCap.Round;
            ctx.LineJoin = LineJoin.Round;
            ctx.LineWidth = GuiElement.scaled(1.5);
            if (isEmpty)
            {
                // The empty-slot mark is a stroked ring at 45% of the icon radius with a filled
                // dot a quarter of that size at its centre.
                float len2 = (float)(iconR * 0.45);
                ctx.Arc((float)iconCenterX, (float)iconCenterY, len2, 0, (float)(2 * Math.PI));
                ctx.Stroke();
                ctx.Arc((float)iconCenterX, (float)iconCenterY, len2 * 0.25f, 0, (float)(2 * Math.PI));
                ctx.Fill();
            }
            else
            {
                RuneAbilityIconRenderer.DrawIcon(ctx, ab, (float)iconCenterX, (float)iconCenterY, (float)(iconR * 0.85), iconColor, IconFit.Width);
            }
            ctx.Restore();

            double textCY = ay + pad;
            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            ctx.SetSourceRGBA(unlocked ? ArcanumGuiTheme.TextPrimary.R : ArcanumGuiTheme.TextSecondary.R, 
                               unlocked ? ArcanumGuiTheme.TextPrimary.G : ArcanumGuiTheme.TextSecondary.G, 
                               unlocked ? ArcanumGuiTheme.TextPrimary.B : ArcanumGuiTheme.TextSecondary.B, 
                               unlocked ? 1.0 : 0.75);
            
            string displayName = unlocked ? nameStr : (isEmpty ? emptyStr : $"{nameStr} ({lockedStr})");
            TextExtents nameExt = ctx.TextExtents(displayName);
            if (nameExt.Width > maxW)
            {
                displayName = Ellipsize(ctx, displayName, maxW);
            }
            ctx.MoveTo(textX, textCY + GuiElement.scaled(13));
            ctx.ShowText(displayName);
            textCY += GuiElement.scaled(24);

            var costBuilder = new StringBuilder();
            string secAbbrev = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
            // Cooldown falls by CooldownPerLevel for each level above 1, truncated to an int and
            // floored at 1 second. For example, 30 s with 2.5 per level at level 3 gives 30 -
            // (int)5 = 25. Cast time falls the same way, floored at 0.
            int cd = Math.Max(1, ab.CooldownSeconds - (int)(ab.CooldownPerLevel * (coreLevel - 1)));
            float cast = Math.Max(0f, ab.CastTimeSec - ab.CastTimePerLevel * (coreLevel - 1));
            if (cd > 0) costBuilder.Append($"{LocalizationUtils.GetSafeMatching("brinevan:rune-tooltip-cd", "CD")}: {cd}{secAbbrev}");
            // Cast times of 0.05 s or less are treated as instant and left off the line.
            if (cast > 0.05f)
            {
                if (costBuilder.Length > 0) costBuilder.Append("  ");
                costBuilder.Append($"{LocalizationUtils.GetSafeMatching("brinevan:rune-tooltip-cast", "Cast")}: {cast:F1}{secAbbrev}");
            }

            if (costBuilder.Length > 0)
            {
                ctx.SetFontSize(GuiElement.scaled(10));
                if (unlocked) ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.8);
                else ctx.SetSourceRGBA(ArcanumGuiTheme.TextMuted.R, ArcanumGuiTheme.TextMuted.G, ArcanumGuiTheme.TextMuted.B, 0.55);

                ctx.MoveTo(textX, textCY + GuiElement.scaled(4));
                ctx.ShowText(costBuilder.ToString());
                textCY += GuiElement.scaled(22);
            }

            string descStr = LocalizationUtils.GetSafeMatching(ab.DescriptionLangKey ?? "", "");
            // Descriptions are shown only for unlocked abilities; locked cards show just their
            // name and timing line.
            if (!string.IsNullOrWhiteSpace(descStr) && unlocked)
            {
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
                ctx.SetFontSize(GuiElement.scaled(11));
                ctx.SetSourceRGBA(ArcanumGuiTheme.TextSecondary.R, ArcanumGuiTheme.TextSecondary.G, ArcanumGuiTheme.TextSecondary.B, 0.9);
                textCY = DrawTextBlock(ctx, descStr, textX, textCY, maxW, GuiElement.scaled(14));
            }

            double rowBottom = Math.Max(iconCenterY + iconR + pad, textCY + pad);

            if (drawBottomSeparator)
            {
                ctx.SetSourceRGBA(ArcanumGuiTheme.BorderSubtle.R, ArcanumGuiTheme.BorderSubtle.G, ArcanumGuiTheme.BorderSubtle.B, 0.4);
                ctx.Rectangle(ax + pad, rowBottom - GuiElement.scaled(2), aw - 2 * pad, GuiElement.scaled(1));
                ctx.Fill();
                return rowBottom + GuiElement.scaled(6);
            }

            return rowBottom;
        }

        /// <summary>
        /// Wraps text to maxW using the current font and draws each line with its baseline at y,
        /// moving y down by lineH after each line. It returns the y below the last line, or y
        /// unchanged if wrapping yields no lines.
        /// </summary>
        private double DrawTextBlock(Context ctx, string text, double x, double y, double maxW, double lineH)
        {
            var lines = PlayerProfileDrawing.WrapText(ctx, text, maxW);
            foreach (var line in lines)
            {
                ctx.MoveTo(x, y);
                ctx.ShowText(line);
                y += lineH;
            }
            return y;
        }

        /// <summary>
        /// Returns the text unchanged only if it would still fit with an ellipsis added. Otherwise
        /// it drops one character at a time from the end and measures each prefix with "…" added,
        /// returning the first that fits. If no prefix fits, it returns a bare "…". Measuring uses
        /// the context's current font, so callers must set the font before calling. Null or empty
        /// text is returned as it is.
        /// </summary>
        private static string Ellipsize(Context ctx, string text, double maxWidth)
        {
            if (string.IsNullOrEmpty(text)) return text;
            double ellipsisWidth = ctx.TextExtents("…").Width;
            if (ctx.TextExtents(text).Width + ellipsisWidth <= maxWidth) return text;

            int len = text.Length;
            while (len > 0)
            {
                string sub = text.Substring(0, len) + "…";
                if (ctx.TextExtents(sub).Width <= maxWidth) return sub;
                len--;
            }
            return "…";
        }

        private string GetRuneName(RuneDef def)
        {
            // The rune Id is the fallback text when no translation matches, and "???" is used when
            // def or its Id is null.
            return LocalizationUtils.GetSafeMatching(def?.NameLangKey, def?.Id ?? "???");
        }

        private bool IsUnlocked(RuneDef def)
        {
            // Any null along the chain, including a null def Id passed on, counts as not owned
            // only when the chain itself yields null; a missing system or state always gives
            // false.
            return runeSystem?.ClientState?.Unlocked?.IsOwned(def?.Id) ?? false;
        }

        /// <summary>
        /// The case's RewardRuneIds are the first source. Blank ids, the core's own id
        /// (case-insensitive), unknown ids and non-shard defs are skipped, and duplicate ids stay
        /// duplicated. Only when that yields nothing does it fall back to every shard whose
        /// CompatibleCore equals the core id.
        /// </summary>
        private List<RuneDef> GetCaseAspectDefs(RuneDef coreDef)
        {
            var aspects = new List<RuneDef>();
            var rewards = coreDef?.Case?.RewardRuneIds;
            if (rewards != null && rewards.Count > 0)
            {
                foreach (string runeId in rewards)
                {
                    if (string.IsNullOrWhiteSpace(runeId)) continue;
                    if (string.Equals(runeId, coreDef?.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    RuneDef def = runeSystem?.GetDef(runeId);
                    if (def != null && string.Equals(def.Type, "shard", StringComparison.OrdinalIgnoreCase))
                        aspects.Add(def);
                }
            }

            if (aspects.Count == 0 && runeSystem?.AllDefs != null)
            {
                foreach (var def in runeSystem.AllDefs)
                {
                    if (def != null
                        && string.Equals(def.Type, "shard", StringComparison.OrdinalIgnoreCase)
                        && string.Equals(def.CompatibleCore, coreDef?.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        aspects.Add(def);
                    }
                }
            }

            // Shards already at or above MaxLevel are left out because they can no longer be
            // gained; a shard with no level record counts as level 0. The rest are ordered by Id
            // so the list stays stable between frames.
            return aspects.Where(d => (runeSystem?.ClientState?.GetLevel(d.Id) ?? 0) < d.MaxLevel).OrderBy(d => d.Id).ToList();
        }

        /// <summary>
        /// Draws a fixed-height card, 2 * iconR + 2 * pad tall, with the shard icon at left, the
        /// name after it and the meta text right-aligned at the padded right edge. It returns the y
        /// below the card plus a 6-unit gap.
        /// </summary>
        private double DrawAspectPreviewRow(Context ctx, RuneDef aspectDef, double x, double y, double w)
        {
            double pad = GuiElement.scaled(10);
            double iconR = GuiElement.scaled(18);
            double rowH = iconR * 2 + pad * 2;
            double textX = x + pad + iconR * 2 + GuiElement.scaled(10);
            double textW = w - (textX - x) - pad;

            bool unlocked = IsUnlocked(aspectDef);
            // Locked shards use level 0 and show "Locked" in place of the rarity and level text;
            // an unlocked shard with no level record falls back to level 1.
            int aspectLevel = unlocked ? (runeSystem?.ClientState?.GetLevel(aspectDef.Id) ?? 1) : 0;
            RGBA textColor = RuneCurrencyRenderer.GetRuneColor(aspectDef, aspectDef.Attunement);

            string aspectName = GetRuneName(aspectDef);
            string levelText = unlocked ? RuneCurrencyRenderer.FormatRuneLevel(aspectLevel, aspectDef.MaxLevel) : "";
            string rarityLabel = LocalizationUtils.GetSafeMatching("brinevan:rarity-" + aspectDef.Rarity, aspectDef.Rarity);
            string meta = unlocked ? $"{rarityLabel} | {levelText}" : LocalizationUtils.GetSafeMatching("brinevan:rune-locked", "Locked");

            ArcanumGuiTheme.FillRoundedRect(ctx, x, y, w, rowH, GuiElement.scaled(4), unlocked ? ArcanumGuiTheme.SurfaceCard.WithAlpha(0.35) : ArcanumGuiTheme.SurfaceDeepest.WithAlpha(0.55));
            ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, w - 1, rowH - 1, GuiElement.scaled(4), unlocked ? textColor.WithAlpha(0.45) : ArcanumGuiTheme.BorderShadow.WithAlpha(0.45), GuiElement.scaled(1));

            double iconCx = x + pad + iconR;
            double iconCy = y + pad + iconR;
            RuneCoreIconRenderer.DrawCoreIcon(ctx, iconCx, iconCy, iconR, aspectDef, textColor);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(12));
            RGBA nameColor = unlocked ? RuneCurrencyRenderer.GetRarityColor(aspectDef.Rarity) : ArcanumGuiTheme.TextSecondary;
            ctx.SetSourceRGBA(nameColor.R, nameColor.G, nameColor.B, unlocked ? 1.0 : 0.8);
            // The name is trimmed only to the text column's width; the right-aligned meta text is
            // placed without regard to the name's width.
            string displayName = ctx.TextExtents(aspectName).Width <= textW ? aspectName : Ellipsize(ctx, aspectName, textW);
            ctx.MoveTo(textX, iconCy + GuiElement.scaled(4));
            ctx.ShowText(displayName);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Normal);
            ctx.SetFontSize(GuiElement.scaled(11));
            TextExtents metaExt = ctx.TextExtents(meta);
            RGBA metaColor = unlocked ? RuneCurrencyRenderer.GetRarityColor(aspectDef.Rarity) : ArcanumGuiTheme.TextMuted;
            ctx.SetSourceRGBA(metaColor.R, metaColor.G, metaColor.B, unlocked ? 1.0 : 0.75);
            ctx.MoveTo(x + w - pad - metaExt.Width, iconCy + GuiElement.scaled(5));
            ctx.ShowText(meta);

            return y + rowH + GuiElement.scaled(6);
        }
    }
}
