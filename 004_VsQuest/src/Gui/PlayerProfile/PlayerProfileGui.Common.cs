/*
 * Builds the multi-line tooltip text for a rune definition and draws the reward row of a
 * collection seal card in the profile dialog. Tooltip sections go through LocalizationUtils, and
 * wherever a lookup returns its own key the text is treated as untranslated and dropped or
 * replaced by a fallback. Seal reward icons split two ways. Icons with an "item:" or "block:" code
 * that resolve to an ItemStack are queued in _sealItemIcons while the Cairo content is drawn.
 * OnRenderGUI then renders that queue as real item stacks above the dialog, and all other icons
 * are painted straight into the Cairo context.
 */
using Cairo;
using System;
using System.Linq;
using System.Text;
using ArcanumLib.Config;
using ArcanumLib.Gui.Icons;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using VsQuest.Achievements;
using VsQuest.NetworkMessages;
using VsQuest.Properties;

namespace VsQuest.Gui.PlayerProfile
{
    public partial class PlayerProfileGui : Vintagestory.API.Client.GuiDialog
    {
        /// <summary>
        /// When level is 0 the effect values are shown at def.MaxLevel. A positive level shows that
        /// level's values, an arrow to the max-level values, and for shards a possible cannot-equip
        /// reason. Sections are appended in a fixed order: name, type line, flavor, abilities, core
        /// bonus, shard modifiers, effects, equip reason.
        /// </summary>
        private string BuildRuneTooltip(RuneDef def, int level = 0)
        {
            string name = GetCachedRuneName(def);
            // An attunement with no translation shows its raw attunement id.
            string attunement = LocalizationUtils.GetSafe("brinevan:attunement-" + def.Attunement, def.Attunement);
            // Any rarity other than "legendary" or "rare", including null, is labelled Common.
            string rarity = def.Rarity switch {
                "legendary" => LocalizationUtils.GetSafe("brinevan:rarity-legendary", "Legendary"),
                "rare" => LocalizationUtils.GetSafe("brinevan:rarity-rare", "Rare"),
                _ => LocalizationUtils.GetSafe("brinevan:rarity-common", "Common"),
            };
            // Every type other than "core" is labelled Shard, not only "shard".
            string typeLabel = def.Type == "core"
                ? LocalizationUtils.GetSafe("brinevan:runes-core", "Core")
                : LocalizationUtils.GetSafe("brinevan:runes-shard", "Shard");

            var sb = new System.Text.StringBuilder();
            sb.Append(name);
            sb.Append('\n');
            sb.Append($"{typeLabel} | {attunement} | {rarity}");

            // Flavor text framed by separator lines, no "Description:" label.
            if (!string.IsNullOrWhiteSpace(def.DescriptionLangKey))
            {
                string flavor = LocalizationUtils.GetSafe(def.DescriptionLangKey);
                // A result equal to the key means the key has no translation, so the flavor block
                // is skipped rather than showing the raw key.
                if (!string.IsNullOrWhiteSpace(flavor) && flavor != def.DescriptionLangKey)
                {
                    // The separator is a fixed 30 box-drawing characters, independent of the text
                    // width.
                    const int sepWidth = 30;
                    string sep = new string('─', sepWidth);
                    sb.Append('\n');
                    sb.Append(sep);
                    sb.Append('\n');
                    sb.Append(flavor);
                    sb.Append('\n');
                    sb.Append(sep);
                }
            }

            if (def.Type == "core" && def.ActiveAbilities != null && def.ActiveAbilities.Count > 0)
            {
                string abLabel = LocalizationUtils.GetSafe("brinevan:runes-tooltip-abilities", "Abilities");
                sb.Append('\n');
                sb.Append($"  {abLabel}:");
                foreach (var a in def.ActiveAbilities)
                {
                    // A null NameLangKey is looked up as an empty key, so the name falls back to
                    // the ability Id.
                    string aName = LocalizationUtils.GetSafe(a.NameLangKey ?? "", a.Id);
                    string aDesc = !string.IsNullOrWhiteSpace(a.DescriptionLangKey)
                        ? LocalizationUtils.GetSafe(a.DescriptionLangKey, "")
                        : "";
                    sb.Append('\n');
                    sb.Append($"    {aName}");
                    if (!string.IsNullOrWhiteSpace(aDesc) && aDesc != a.DescriptionLangKey)
                        sb.Append($" — {aDesc}");
                }
            }

            // The bonus is appended with no leading line break, so it continues whatever line was
            // written last.
            if (def.CoreLevelBonus > 0)
            {
                sb.Append($"  +{def.CoreLevelBonus} ");
                sb.Append(LocalizationUtils.GetSafe("brinevan:runes-tooltip-core-level", "Core Lv."));
            }

            if (def.Type == "shard" && def.Modifiers != null && def.Modifiers.Count > 0)
            {
                // If the rune system is unavailable, target names fall back to the raw
                // TargetAbility id.
                RuneSystem sys = GetRuneSystem();
                foreach (var mod in def.Modifiers)
                {
                    string targetName = sys?.GetAbilityName(mod.TargetAbility) ?? mod.TargetAbility;
                    // A missing modifier type is treated as "modify". Comparison is
                    // case-insensitive through lowercasing.
                    string modType = mod.Type?.ToLowerInvariant() ?? "modify";
                    string modPrefix = modType switch {
                        "unlock" => "+ ",
                        "lock" => "- ",
                        _ => "~ ",
                    };
                    string modLabel = modType switch {
                        "unlock" => LocalizationUtils.GetSafe("brinevan:runes-tooltip-unlock", "Unlock"),
                        "lock" => LocalizationUtils.GetSafe("brinevan:runes-tooltip-lock", "Lock"),
                        "reducecooldown" => LocalizationUtils.GetSafe("brinevan:runes-tooltip-reducecd", "Reduce CD"),
                        "addproc" => LocalizationUtils.GetSafe("brinevan:runes-tooltip-addproc", "Adds Proc"),
                        "addaura" => LocalizationUtils.GetSafe("brinevan:runes-tooltip-addaura", "Adds Aura"),
                        _ => LocalizationUtils.GetSafe("brinevan:runes-tooltip-modify", "Modify"),
                    };
                    sb.Append('\n');
                    // If a branch's required data is missing, for example addproc with no ProcDef,
                    // the modifier falls through to the generic line in the final else.
                    if (modType == "addproc" && mod.ProcDef != null)
                    {
                        string trigLabel = LocalizationUtils.GetSafe("brinevan:runes-proc-trigger-" + mod.ProcDef.Trigger, mod.ProcDef.Trigger);
                        // Math.Round on a double rounds halves to even, so a BaseChance of 0.125
                        // gives 12.5 and shows as 12%.
                        int pct = (int)System.Math.Round(mod.ProcDef.BaseChance * 100f);
                        sb.Append($"  {modPrefix}{modLabel}: {trigLabel}, {pct}%");
                    }
                    else if (modType == "addaura" && mod.AuraDef != null)
                    {
                        string auraTypeLabel = LocalizationUtils.GetSafe("brinevan:runes-aura-" + mod.AuraDef.AuraType, mod.AuraDef.AuraType);
                        sb.Append($"  {modPrefix}{modLabel}: {auraTypeLabel}");
                    }
                    else if (modType == "modify" && mod.ParamMods != null && mod.ParamMods.Count > 0)
                    {
                        sb.Append($"  {modPrefix}{modLabel} {targetName}:");
                        // FormatParamMods may return several lines. Blank ones are dropped, and
                        // each remaining line is indented four spaces under the header.
                        string joined = RuneTooltipHelper.FormatParamMods(mod.ParamMods, false) ?? "";
                        foreach (string paramLine in joined.Split('\n', StringSplitOptions.None))
                        {
                            if (string.IsNullOrWhiteSpace(paramLine)) continue;
                            sb.Append("\n    ");
                            sb.Append(paramLine.TrimStart('\n'));
                        }
                    }
                    else if (modType == "reducecooldown" && mod.ParamMods != null &&
                             mod.ParamMods.TryGetValue("seconds", out float cdSeconds))
                    {
                        string secUnit = LocalizationUtils.GetSafeMatching("brinevan:unit-sec", "s");
                        sb.Append($"  {modPrefix}{modLabel} {targetName}: {cdSeconds:F1}{secUnit}");
                    }
                    else
                    {
                        sb.Append($"  {modPrefix}{modLabel} {targetName}");
                    }
                }
            }

            if (def.Effects != null && def.Effects.Count > 0)
            {
                // tooltipLevel is the level used for the displayed value. It is the caller's
                // level, or MaxLevel when none was given.
                int tooltipLevel = level > 0 ? level : def.MaxLevel;
                foreach (var effect in def.Effects)
                {
                    string statName = LocalizationUtils.GetSafe("brinevan:stat-" + effect.Stat, effect.Stat);
                    bool isPercent = RuneTooltipHelper.IsPercentStat(effect.Stat);
                    // Values grow linearly from level 1. BaseValue 2, ValuePerLevel 0.5 and level
                    // 3 give 2 + 0.5 × 2 = 3.
                    float currentVal = effect.BaseValue + effect.ValuePerLevel * (tooltipLevel - 1);
                    string valueStr = RuneTooltipHelper.FormatStat(currentVal, isPercent);
                    string perLevelPart = "";
                    if (effect.ValuePerLevel != 0)
                    {
                        string perStr = RuneTooltipHelper.FormatStat(effect.ValuePerLevel, isPercent);
                        perLevelPart = " (" + perStr + LocalizationUtils.GetSafe("brinevan:runes-tooltip-per-level", "/lvl") + ")";
                    }

                    // The arrow only appears for an explicit level below max. Level 3 of a max-5
                    // rune with the numbers above shows "3 → 4".
                    if (level > 0 && tooltipLevel < def.MaxLevel)
                    {
                        float maxVal = effect.BaseValue + effect.ValuePerLevel * (def.MaxLevel - 1);
                        string afterStr = RuneTooltipHelper.FormatStat(maxVal, isPercent);
                        valueStr = valueStr + " → " + afterStr;
                    }

                    sb.Append('\n');
                    sb.Append($"  {statName}: {valueStr}{perLevelPart}");
                }
            }

            // A missing rune state counts as not equipped, because the null-conditional result is
            // not true.
            if (def.Type == "shard" && level > 0)
            {
                RuneState st = GetDisplayRuneState();
                if (st?.IsEquipped(def.Id) != true)
                {
                    RuneSystem sys = GetRuneSystem();
                    string reasonKey = sys?.GetCannotEquipReason(st, def);
                    if (!string.IsNullOrWhiteSpace(reasonKey))
                    {
                        string reasonResolved = LocalizationUtils.GetSafe(reasonKey, reasonKey);
                        // The reason is shown only when its key resolves to real text. An
                        // untranslated key is not printed.
                        if (!string.IsNullOrWhiteSpace(reasonResolved) && !reasonResolved.Equals(reasonKey, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.Append("\n\n");
                            sb.Append(LocalizationUtils.GetSafe("brinevan:rune-equip-cannot", "Cannot equip: "));
                            sb.Append(reasonResolved);
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>The highest-percent milestone that has a reward icon.</summary>
        private static CollectionMilestone GetMainSealReward(CollectionDto seal)
            => seal?.milestones?.Where(m => !string.IsNullOrWhiteSpace(m.icon))
                .OrderByDescending(m => m.percent)
                .FirstOrDefault();

        /// <summary>
        /// A label-less milestone is named by its threshold, for example "50%". An untranslated
        /// label is shown as its raw text.
        /// </summary>
        private string GetMilestoneName(CollectionMilestone m)
        {
            if (string.IsNullOrWhiteSpace(m.label)) return $"{m.percent}%";
            string safe = LocalizationUtils.GetSafe(m.label);
            return !string.IsNullOrWhiteSpace(safe) && !safe.Equals(m.label, StringComparison.OrdinalIgnoreCase)
                ? safe : m.label;
        }

        /// <summary>
        /// Unlike the name, an untranslated description yields null, so no description line is
        /// added to the tooltip.
        /// </summary>
        private string GetMilestoneDescription(CollectionMilestone m)
        {
            if (string.IsNullOrWhiteSpace(m.description)) return null;
            string safe = LocalizationUtils.GetSafe(m.description);
            return !string.IsNullOrWhiteSpace(safe) && !safe.Equals(m.description, StringComparison.OrdinalIgnoreCase)
                ? safe : null;
        }

        /// <summary>
        /// Item and block stacks cannot be painted with Cairo, so they are queued with their
        /// centre, diameter (r × 2) and alpha for OnRenderGUI. Every other icon is drawn
        /// immediately at radius r.
        /// </summary>
        private void DrawSealRewardIcon(Context ctx, string icon, double cx, double cy, double r, double alpha)
        {
            if (string.IsNullOrWhiteSpace(icon)) return;
            ItemStack stack = ResolveSealIconStack(icon);
            if (stack != null)
            {
                _sealItemIcons.Add((stack, icon, cx, cy, r * 2, (float)alpha));
                return;
            }
            ImageIconCache.TryDrawIcon(ctx, icon, cx, cy, r, new RGBA(1, 1, 1, alpha), IconFit.Contain, false);
        }

        /// <summary>
        /// The prefix check ignores case. Stripping 5 or 6 characters turns "item:game:stick" into
        /// "game:stick". Failed lookups are cached as null, so an unknown code is only resolved
        /// once per icon string.
        /// </summary>
        private ItemStack ResolveSealIconStack(string icon)
        {
            bool isItem = icon.StartsWith("item:", StringComparison.OrdinalIgnoreCase);
            bool isBlock = icon.StartsWith("block:", StringComparison.OrdinalIgnoreCase);
            if (!isItem && !isBlock) return null;
            if (_sealIconStacks.TryGetValue(icon, out var cached)) return cached;
            var loc = new AssetLocation(icon.Substring(isItem ? 5 : 6));
            ItemStack stack = null;
            if (isItem)
            {
                var item = capi.World.GetItem(loc);
                if (item != null) stack = new ItemStack(item, 1);
            }
            else
            {
                var block = capi.World.GetBlock(loc);
                if (block != null) stack = new ItemStack(block, 1);
            }
            _sealIconStacks[icon] = stack;
            return stack;
        }

        /// <summary>
        /// Edge length of one square reward tile in scaled GUI pixels.
        /// </summary>
        private static double RewardTileSize => GuiElement.scaled(46);

        /// <summary>Height of the reward row block (divider + tiles + bottom pad), 0 when none.</summary>
        private static double SealRewardsBlockH(CollectionDto seal) => seal?.milestones?.Any(m => !string.IsNullOrWhiteSpace(m.icon)) == true
            ? GuiElement.scaled(14) + RewardTileSize + GuiElement.scaled(ContentPad)
            : 0;

        /// <summary>
        /// Tiles are ordered by ascending threshold and centred horizontally in the card. A tile
        /// counts as reached when the collection's integer percent meets the milestone's percent.
        /// </summary>
        private void DrawSealRewardsRow(Context ctx, CollectionDto seal, double cardX, double top, double cardW, int done, int total)
        {
            var rewards = seal?.milestones?.Where(m => !string.IsNullOrWhiteSpace(m.icon))
                .OrderBy(m => m.percent).ToList();
            if (rewards == null || rewards.Count == 0) return;

            // Integer division truncates. With done 7 and total 9 the percent is 77, not 78. A
            // total of 0 gives 0%.
            int percent = total > 0 ? done * 100 / total : 0;
            double pad = GuiElement.scaled(ContentPad);

            // Divider above the row
            ctx.SetSourceRGBA(0.85, 0.72, 0.42, 0.18);
            // Rounding the top and adding 0.5 puts the 1-pixel divider on the pixel grid so it is
            // not blurred across two rows.
            ctx.Rectangle(cardX + pad, Math.Round(top) + 0.5, cardW - pad * 2, 1);
            ctx.Fill();

            double tile = RewardTileSize;
            double gap = GuiElement.scaled(14);
            // The row width is the tiles plus the gaps between them. Three rewards take 3 × 46 + 2
            // × 14 scaled pixels.
            double totalW = rewards.Count * tile + (rewards.Count - 1) * gap;
            double x = cardX + (cardW - totalW) / 2;
            double y = top + GuiElement.scaled(10);
            double radius = GuiElement.scaled(6);

            foreach (var m in rewards)
            {
                bool reached = percent >= m.percent;
                ArcanumGuiTheme.FillRoundedRect(ctx, x, y, tile, tile, radius,
                    reached ? new RGBA(0.32, 0.24, 0.10, 0.55) : new RGBA(0.2, 0.18, 0.15, 0.35));
                ArcanumGuiTheme.StrokeRoundedRect(ctx, x + 0.5, y + 0.5, tile - 1, tile - 1, radius,
                    reached ? new RGBA(0.95, 0.8, 0.42, 0.85) : new RGBA(0.75, 0.7, 0.62, 0.3),
                    GuiElement.scaled(1.2));

                DrawSealRewardIcon(ctx, m.icon, x + tile / 2, y + tile / 2, tile * 0.40,
                    reached ? 1.0 : 0.6);

                // Progress under the icon: current/needed when locked, threshold when reached
                int needed = (int)Math.Ceiling(m.percent / 100.0 * total);
                // With total 0 the threshold percentage is shown instead of a count.
                string sub = (!reached && total > 0) ? $"{done}/{needed}" : $"{m.percent}%";
                ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
                ctx.SetFontSize(GuiElement.scaled(9.5));
                if (reached) ctx.SetSourceRGBA(0.95, 0.82, 0.45, 0.95);
                else ctx.SetSourceRGBA(0.7, 0.67, 0.62, 0.85);
                ctx.MoveTo(x + (tile - GetTextWidth(ctx, sub)) / 2,
                    y + tile + GuiElement.scaled(DialogTopMargin));
                ctx.ShowText(sub);

                string rewardName = GetMilestoneName(m);
                string rewardDescription = GetMilestoneDescription(m);
                // The hover area matches the tile. Its text is "percent — name", with the
                // translated description on a second line when there is one.
                AddCustomTooltipBounds(x, y, tile, tile,
                    rewardDescription != null
                        ? $"{m.percent}% — {rewardName}\n{rewardDescription}"
                        : $"{m.percent}% — {rewardName}");

                // The x position advances by one tile and one gap, matching the width used for
                // centring.
                x += tile + gap;
            }
        }

        /// <summary>
        /// Queued item stacks are rendered after base.OnRenderGUI so they appear above the composed
        /// dialog. This only happens while tab 3 is shown and the dialog is open.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            base.OnRenderGUI(deltaTime);
            if (curTab != 3 || _sealItemIcons.Count == 0 || !IsOpened()) return;
            // The custom-draw element's bounds give the on-screen origin of the content area.
            // Without them, icon positions cannot be mapped to the screen.
            var draw = SingleComposer?.GetCustomDraw(ContentDrawKey)?.Bounds;
            if (draw == null) return;

            foreach (var (stack, _, cx, cy, sizePx, _) in _sealItemIcons)
            {
                try
                {
                    // Queued coordinates are relative to the content drawing. Subtracting
                    // contentDrawX/Y and adding the element's absolute position gives screen
                    // coordinates. The stack is drawn at depth 500 with the queued diameter.
                    capi.Render.RenderItemstackToGui(new DummySlot(stack),
                        draw.absX + (cx - contentDrawX),
                        draw.absY + (cy - contentDrawY),
                        500, (float)sizePx, -1, true, false, false);
                }
                catch (Exception renderEx)
                {
                    // Each failure is logged and skipped, so one broken stack does not stop the
                    // remaining icons from rendering.
                    QuestLog.Warning("system/errors", "[PlayerProfileGui] seal reward icon failed: {0}", renderEx);
                }
            }
        }
    }
}
