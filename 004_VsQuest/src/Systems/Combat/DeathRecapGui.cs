/*
 * Builds and animates a client-side recap dialog from a DeathRecapPacket. When the static
 * LayoutConfig has sections, it stacks an optional title row, an optional subtitle and each
 * configured section from top to bottom; otherwise it falls back to a fixed boss name plus a time
 * and damage block. MeasureContentHeight repeats the same branching with the same per-element
 * heights so Compose can size the panel before placing anything, and the two must change together.
 * OnRenderGUI runs a slide-in, hold and fade-out timeline and then closes the dialog. Show is the
 * entry point: on the main thread it closes and disposes any previous ActiveGui and opens a new
 * one.
 */
using System;
using System.Text;
using Cairo;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Combat
{
    /// <summary>
    /// Data-driven dark void death/victory recap screen.
    /// Layout and copy come from DeathRecapSectionConfig/DeathRecapStatField.
    /// </summary>
    public class DeathRecapGui : GuiDialog
    {
        /// <summary>
        /// Static settings shared by every instance and read while composing, so they must be
        /// assigned before a dialog is constructed for a change to take effect; GuiConfig supplies
        /// the tier label key and fallback.
        /// </summary>
        public static CombatGuiConfig GuiConfig = new CombatGuiConfig();
        /// <summary>
        /// The dialog currently shown, set by Show and cleared in OnGuiClosed only when the closing
        /// dialog is still this one.
        /// </summary>
        internal static DeathRecapGui ActiveGui;

        /// <summary>
        /// When null or with an empty section list, Compose and MeasureContentHeight both use the
        /// fixed boss-name-plus-stats layout.
        /// </summary>
        public static DeathRecapLayoutConfig LayoutConfig;
        /// <summary>
        /// Its colour strings go straight into the rich-text font tags and into the background
        /// gradient and border.
        /// </summary>
        public static GuiThemeConfig Theme = new GuiThemeConfig();
        private readonly DeathRecapPacket data;

        /// <summary>
        /// Seconds since the dialog opened, advanced in OnRenderGUI and reset in OnGuiOpened.
        /// </summary>
        private float _elapsed;
        private float _currentAlpha;

        private const float SlideInDuration = 0.8f;
        private const float HoldDuration = 10.0f;
        private const float FadeOutDuration = 0.6f;
        /// <summary>
        /// 0.8 + 10.0 + 0.6 = 11.4 seconds after opening the dialog closes itself.
        /// </summary>
        private const float AutoCloseDuration = SlideInDuration + HoldDuration + FadeOutDuration;
        /// <summary>
        /// Pixels of downward offset at the very start of the slide-in, eased to zero by the end of
        /// it.
        /// </summary>
        private const float SlideDistance = 120f;

        public override string ToggleKeyCombinationCode => null;
        public override EnumDialogType DialogType => EnumDialogType.Dialog;
        public override bool PrefersUngrabbedMouse => true;

        public override bool ShouldReceiveMouseEvents() => true;

        /// <summary>
        /// Composes immediately, so the packet and the static layout and theme are captured at
        /// construction time.
        /// </summary>
        public DeathRecapGui(ICoreClientAPI capi, DeathRecapPacket data) : base(capi)
        {
            this.data = data;
            Compose();
        }

        /// <summary>
        /// Restarting the timer means every open replays the slide-in instead of resuming a
        /// finished timeline.
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            _elapsed = 0f;
            _currentAlpha = 0f;
        }

        /// <summary>
        /// The identity check keeps an older dialog that closes after a replacement from clearing
        /// the newer reference.
        /// </summary>
        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            if (ActiveGui == this) ActiveGui = null;
        }

        public override void Dispose()
        {
            SingleComposer?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Starts at 10, the same top margin Compose gives its y cursor, and subtracts it again at
        /// the end, so the result is the content height alone. Example with no sections: 10 + 32 +
        /// 74 − 10 = 106, and Compose then makes the panel 150 high.
        /// </summary>
        private double MeasureContentHeight(double rowHeight)
        {
            double height = 10.0;
            var layout = LayoutConfig;
            bool useFlexible = layout?.sections != null && layout.sections.Count > 0;

            // Takes the longer of the two parallel arrays because either may be missing or shorter
            // than the other.
            int challengeCount = Math.Max(
                data.ChallengeTypes?.Length ?? 0,
                data.ChallengePassed?.Length ?? 0);
            int failedCount = data.FailedChallenges?.Length ?? 0;

            if (useFlexible)
            {
                var title = layout.title ?? new DeathRecapTitleConfig();
                // Mirrors the title logic in Compose: a 32-pixel title row when the boss name or
                // tier is shown, plus 22 for a subtitle.
                bool showBossName = title.showBossName && !string.IsNullOrWhiteSpace(data.BossName);
                bool hasTitleRow = showBossName || title.showTier;
                if (hasTitleRow)
                {
                    height += 32.0;
                    if (showBossName)
                    {
                        string titleKey = !string.IsNullOrWhiteSpace(data.BossTrialKey) ? data.BossTrialKey : data.BossName;
                        string localizedTitle = LocalizeBossTitle(titleKey, title.bossTitlePrefix, title.bossTitleSuffix);
                        // A blank result or one still containing a colon is treated as an
                        // unresolved key and replaced by the raw boss name.
                        if (string.IsNullOrWhiteSpace(localizedTitle) || localizedTitle.Contains(":"))
                            localizedTitle = data.BossName ?? "";
                        if (!string.IsNullOrWhiteSpace(localizedTitle) && !localizedTitle.Contains(":") &&
                            !string.Equals(localizedTitle, data.BossName ?? "", StringComparison.OrdinalIgnoreCase))
                        {
                            height += 22.0;
                        }
                    }
                }

                foreach (var section in layout.sections)
                {
                    if (section == null) continue;
                    switch (section.type?.ToLowerInvariant())
                    {
                        case "summary":
                            height += 22.0;
                            break;
                        case "stats":
                            height += 74.0;
                            break;
                        case "challenges":
                            // Example: 3 challenge types and 1 failed entry give 3 rows, so 24 for
                            // the header plus 3 × 26 = 78, adding 102.
                            int rowCount = Math.Max(challengeCount, failedCount);
                            if (rowCount > 0)
                            {
                                height += 24.0;
                                height += rowCount * rowHeight;
                            }
                            else
                            {
                                string allPassed = GetLocalized(section.allPassedKey, section.allPassedFallback);
                                if (!string.IsNullOrWhiteSpace(allPassed)) height += 20.0;
                            }
                            break;
                        case "separator":
                            height += 20.0;
                            break;
                    }
                }
            }
            else
            {
                height += 32.0; // boss title
                height += 74.0; // stats block (66 + 8 gap)
            }

            return height - 10.0;
        }

        /// <summary>
        /// Timeline: ease-in over 0.8 s, hold for 10 s, fade over 0.6 s, then close on the first
        /// frame past 11.4 s.
        /// </summary>
        public override void OnRenderGUI(float deltaTime)
        {
            if (SingleComposer == null) return;
            _elapsed += deltaTime;
            if (_elapsed >= AutoCloseDuration)
            {
                // Returning here skips drawing on the closing frame, so the panel does not flash
                // back at full position.
                if (IsOpened()) TryClose();
                return;
            }

            float alpha = 1f;
            float slideOffset = 0f;

            if (_elapsed < SlideInDuration)
            {
                // Ease-out quint. At t = 0.5, eased = 1 − 0.5⁵ = 0.96875, giving alpha ≈ 0.97 and
                // a remaining offset of 0.03125 × 120 = 3.75 pixels.
                float t = _elapsed / SlideInDuration;
                float eased = 1f - (float)Math.Pow(1f - t, 5);
                alpha = eased;
                slideOffset = (1f - eased) * SlideDistance;
            }
            else if (_elapsed > SlideInDuration + HoldDuration)
            {
                // Halfway through the fade, tOut = 0.5 gives eased = 0.75, alpha 0.25, and the
                // panel drifts 30 pixels upward.
                float tOut = (_elapsed - SlideInDuration - HoldDuration) / FadeOutDuration;
                float eased = 1f - (1f - tOut) * (1f - tOut);
                alpha = 1f - eased;
                slideOffset = -eased * 40f;
            }

            _currentAlpha = alpha;
            // The offset is applied only for this frame's base render and then reset, so the
            // stored bounds keep their real layout position.
            SingleComposer.Bounds.renderOffsetY = slideOffset;
            base.OnRenderGUI(deltaTime);
            SingleComposer.Bounds.renderOffsetY = 0;
        }

        private void Compose()
        {
            // Resize to accommodate dynamic sections
            double width = 420;
            // Row height is passed to both MeasureContentHeight and RenderChallengesSection so
            // measured and drawn challenge rows match.
            double rowHeight = 26;
            double pad = 20;

            var layout = LayoutConfig;
            bool useFlexible = layout?.sections != null && layout.sections.Count > 0;

            int challengeCount = Math.Max(
                data.ChallengeTypes?.Length ?? 0,
                data.ChallengePassed?.Length ?? 0);
            int failedCount = data.FailedChallenges?.Length ?? 0;
            double challengeRows = MeasureContentHeight(rowHeight);
            // Adds 44 pixels of frame margin to the measured content height to get the panel
            // height.
            double height = challengeRows + 44.0;

            // The outer dialog autosizes around the fixed child bounds and is centred on screen;
            // the background and every child use boundsChooser coordinates.
            var dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            var boundsChooser = ElementBounds.Fixed(0, 0, width, height);

            var composer = capi.Gui.CreateCompo("DeathRecapGui", dialogBounds)
                .AddStaticCustomDraw(boundsChooser, DrawVoidBackground)
                .BeginChildElements(boundsChooser);

            // The close button sits 34 pixels in from the right edge at the top and closes through
            // OnClose.
            composer.AddButton(
                "×", OnClose,
                ElementBounds.Fixed(width - 34, 4, 28, 22),
                EnumButtonStyle.Normal, null);

            // Vertical cursor; each added element advances it by the same amount
            // MeasureContentHeight added for it.
            double y = 10;

            if (useFlexible)
            {
                var title = layout.title ?? new DeathRecapTitleConfig();
                bool showBossName = title.showBossName && !string.IsNullOrWhiteSpace(data.BossName);
                // The boss name is used as its own localization key, so an untranslated name shows
                // as written.
                string resolvedBossName = showBossName ? GetLocalized(data.BossName, data.BossName) : null;
                if (showBossName || title.showTier)
                {
                    string tierStr;
                    // "number" prints digits; any other format gives roman numerals for tiers 1–3
                    // and digits beyond that, so tier 4 shows "4".
                    switch (title.tierFormat?.ToLowerInvariant())
                    {
                        case "number":
                            tierStr = data.Tier.ToString();
                            break;
                        default:
                            tierStr = data.Tier switch { 1 => "I", 2 => "II", 3 => "III", _ => data.Tier.ToString() };
                            break;
                    }
                    string tierLabel = GetLocalized(GuiConfig.deathRecapTierLabel, GuiConfig.deathRecapTierLabelFallback);
                    // With a resolved tier label this gives, for example, "label II"; without one
                    // it is just the numeral next to a boss name, or "Tier II" alone.
                    string resolvedTitle = !string.IsNullOrWhiteSpace(tierLabel) ? $"{tierLabel} {tierStr}" : (showBossName ? tierStr : $"Tier {tierStr}");

                    var parts = new System.Collections.Generic.List<string>();
                    if (showBossName) parts.Add($"<font color=\"{Theme.PrimaryAccent}\">{resolvedBossName}</font>");
                    if (title.showTier) parts.Add($"<font color=\"{Theme.TextSecondary}\">{resolvedTitle}</font>");
                    // A non-breaking space joins the name and tier only when both are present.
                    string sep = parts.Count > 1 ? "\u00A0" : "";
                    string composed = string.Join(sep, parts);
                    composer.AddRichtext(composed,
                        CairoFont.WhiteSmallText().WithFontSize(16),
                        ElementBounds.Fixed(pad, y, width - pad * 2, 30), null);
                    y += 32;
                }
                if (showBossName)
                {
                    // The subtitle comes from the trial key when present and is shown only if it
                    // resolved, has no colon and differs, ignoring case, from the boss name
                    // already displayed.
                    string titleKey = !string.IsNullOrWhiteSpace(data.BossTrialKey) ? data.BossTrialKey : data.BossName;
                    string localizedTitle = LocalizeBossTitle(titleKey, title.bossTitlePrefix, title.bossTitleSuffix);
                    if (string.IsNullOrWhiteSpace(localizedTitle) || localizedTitle.Contains(":"))
                        localizedTitle = data.BossName ?? "";
                    if (!string.IsNullOrWhiteSpace(localizedTitle) && !localizedTitle.Contains(":") &&
                        !string.Equals(localizedTitle, resolvedBossName ?? "", StringComparison.OrdinalIgnoreCase))
                    {
                        composer.AddRichtext($"<font color=\"{Theme.PrimaryAccent}\">{localizedTitle}</font>",
                            CairoFont.WhiteSmallText().WithFontSize(13),
                            ElementBounds.Fixed(pad, y, width - pad * 2, 20), null);
                        y += 22;
                    }
                }

                // Sections render in config order; null entries and unrecognised types are
                // skipped, matching the measurement pass.
                foreach (var section in layout.sections)
                {
                    if (section == null) continue;
                    switch (section.type?.ToLowerInvariant())
                    {
                        case "summary":
                            string summaryText = GetLocalized(section.labelKey, section.labelFallback);
                            composer.AddRichtext(
                                $"<font color=\"{Theme.TextSecondary}\">{summaryText}</font>",
                                CairoFont.WhiteSmallText().WithFontSize(12),
                                ElementBounds.Fixed(pad, y, width - pad * 2, 20), null);
                            y += 22;
                            break;

                        case "stats":
                            y = RenderStatsSection(composer, section, pad, width, y);
                            break;

                        case "challenges":
                            y = RenderChallengesSection(composer, section, challengeCount, failedCount, rowHeight, pad, width, y);
                            break;

                        case "separator":
                            composer.AddRichtext(
                                "<font color=\"" + Theme.TextDark + "\">——————————————</font>",
                                CairoFont.WhiteSmallText(),
                                ElementBounds.Fixed(pad, y, width - pad * 2, 15), null);
                            y += 20;
                            break;
                    }
                }
            }
            else
            {
                // Fixed layout: boss name at size 16 followed by an unlabeled three-line block of
                // time, damage dealt and damage taken.
                string bossNameLocalized = GetLocalized(data.BossName, data.BossName ?? "");
                composer.AddRichtext(
                    $"<font color=\"{Theme.PrimaryAccent}\">{bossNameLocalized}</font>",
                    CairoFont.WhiteSmallText().WithFontSize(16),
                    ElementBounds.Fixed(pad, y, width - pad * 2, 30), null);

                y += 32;

                // ElapsedSeconds wins when positive; otherwise minutes are converted. Example: 1.5
                // minutes → 90 seconds → "01:30".
                int totalSeconds = (int)Math.Round(data.ElapsedSeconds > 0 ? data.ElapsedSeconds : data.FightDurationMinutes * 60f);
                int mins = totalSeconds / 60;
                int secs = totalSeconds % 60;
                string statsText =
                    $"<font color=\"{Theme.TextSecondary}\">{mins:D2}:{secs:D2}</font>\n" +
                    $"<font color=\"{Theme.TextSecondary}\">{data.DamageDealt:F0}</font>\n" +
                    $"<font color=\"{Theme.TextSecondary}\">{data.DamageTaken:F0}</font>";
                composer.AddRichtext(statsText,
                    CairoFont.WhiteSmallText().WithFontSize(13),
                    ElementBounds.Fixed(pad, y, width - pad * 2, 66), null);

                y += 74;
            }

            // Closes the child scope opened on boundsChooser before composing; OnRenderGUI draws
            // nothing until SingleComposer is assigned.
            composer.EndChildElements();
            SingleComposer = composer.Compose();
        }

        /// <summary>
        /// Builds one rich-text line per configured field as "label: value" in a fixed 66-pixel box
        /// and returns the cursor 74 lower, the same step MeasureContentHeight uses.
        /// </summary>
        private double RenderStatsSection(
            GuiComposer composer,
            DeathRecapSectionConfig section,
            double pad,
            double width,
            double y)
        {
            int totalSeconds = (int)Math.Round(data.ElapsedSeconds > 0 ? data.ElapsedSeconds : data.FightDurationMinutes * 60f);
            int mins = totalSeconds / 60;
            int secs = totalSeconds % 60;

            // Unit labels passed into a time field's format string as arguments {1} and {3}.
            string minLabel = GetLocalized(section.minLabelKey, section.minFallback);
            string secLabel = GetLocalized(section.secLabelKey, section.secFallback);

            var sb = new StringBuilder();
            if (section.fields != null)
            {
                foreach (var field in section.fields)
                {
                    if (field == null) continue;
                    string label = GetLocalized(field.labelKey, field.fallback);
                    // The value keyword selects which data feeds the format string; anything else
                    // is shown literally. Example: format "{0}{1} {2}{3}" with 2, "m", 5, "s"
                    // gives "2m 5s".
                    string val = field.value switch
                    {
                        "time" => string.Format(field.format, mins, minLabel, secs, secLabel),
                        "damageDealt" => string.Format(field.format, data.DamageDealt),
                        "damageTaken" => string.Format(field.format, data.DamageTaken),
                        _ => field.value
                    };
                    sb.AppendLine($"<font color=\"{Theme.TextSecondary}\">{label}: </font> <font color=\"{Theme.TextPrimary}\">{val}</font>");
                }
            }

            composer.AddRichtext(sb.ToString(),
                CairoFont.WhiteSmallText().WithFontSize(13),
                ElementBounds.Fixed(pad, y, width - pad * 2, 66), null);

            return y + 74;
        }

        /// <summary>
        /// Draws a header and one row per challenge index, taking each row's name from
        /// GetChallengeType and its status from GetChallengePassed, and returns the advanced
        /// cursor.
        /// </summary>
        private double RenderChallengesSection(
            GuiComposer composer,
            DeathRecapSectionConfig section,
            int challengeCount,
            int failedCount,
            double rowHeight,
            double pad,
            double width,
            double y)
        {
            int rowCount = Math.Max(challengeCount, failedCount);
            if (rowCount > 0)
            {
                string headerText = GetLocalized(section.headerKey, section.headerFallback);
                composer.AddRichtext(
                    $"<font color=\"{Theme.Danger}\">{headerText}</font>",
                    CairoFont.WhiteSmallText().WithFontSize(13),
                    ElementBounds.Fixed(pad, y, width - pad * 2, 20), null);
                y += 24;

                for (int i = 0; i < rowCount; i++)
                {
                    string type = GetChallengeType(i);
                    bool passed = GetChallengePassed(i, type);
                    string localizedType = LocalizeChallengeName(type, section.namePrefix);
                    string statusText = passed ? GetLocalized(section.passedKey, section.passedFallback) : GetLocalized(section.failedKey, section.failedFallback);
                    string color = passed ? Theme.Success : Theme.Danger;

                    string rowText =
                        $"<font color=\"{Theme.TextPrimary}\">{localizedType}</font> " +
                        $"<font color=\"{color}\">— {statusText}</font>";

                    composer.AddRichtext(rowText,
                        CairoFont.WhiteSmallText().WithFontSize(12),
                        ElementBounds.Fixed(pad, y, width - pad * 2, rowHeight), null);

                    y += rowHeight;
                }
            }
            else
            {
                // With no rows, the all-passed line appears only when its localized text or
                // fallback is non-blank.
                string allPassed = GetLocalized(section.allPassedKey, section.allPassedFallback);
                if (!string.IsNullOrWhiteSpace(allPassed))
                {
                    composer.AddRichtext(
                        $"<font color=\"{Theme.Success}\">{allPassed}</font>",
                        CairoFont.WhiteSmallText().WithFontSize(12),
                        ElementBounds.Fixed(pad, y, width - pad * 2, 20), null);
                }
            }
            return y;
        }

        /// <summary>
        /// Fills a rounded panel with a vertical gradient from BgTop to BgBottom, strokes the theme
        /// border inset by 1 pixel, then adds a faint white line inset by 3 pixels with a fixed
        /// radius of 6.
        /// </summary>
        private void DrawVoidBackground(Context ctx, ImageSurface surface, ElementBounds currentBounds)
        {
            double w = currentBounds.OuterWidth;
            double h = currentBounds.OuterHeight;
            double r = Theme.BorderRadius;

            using (var pattern = new LinearGradient(0, 0, 0, h))
            {
                pattern.AddColorStop(0, GuiThemeConfig.HexToColor(Theme.BgTop, Theme.BgAlpha));
                pattern.AddColorStop(1, GuiThemeConfig.HexToColor(Theme.BgBottom, Theme.BgAlpha));

                RoundRectangle(ctx, 0, 0, w, h, r);
                ctx.SetSource(pattern);
                ctx.Fill();

                var b = GuiThemeConfig.HexToColor(Theme.BorderColor, Theme.BorderAlpha);
                ctx.SetSourceRGBA(b.R, b.G, b.B, b.A);
                ctx.LineWidth = Theme.BorderWidth;
                RoundRectangle(ctx, 1, 1, w - 2, h - 2, r);
                ctx.Stroke();

// Inner accent line
                ctx.SetSourceRGBA(1, 1, 1, 0.06);
                ctx.LineWidth = 1.0;
                RoundRectangle(ctx, 3, 3, w - 6, h - 6, 6);
                ctx.Stroke();
            }
        }

        /// <summary>
        /// Traces the four corner quarter-arcs clockwise from the top-left; Cairo's Arc adds the
        /// straight edges between them.
        /// </summary>
        private void RoundRectangle(Context ctx, double x, double y, double width, double height, double radius)
        {
            ctx.NewPath();
            ctx.Arc(x + radius, y + radius, radius, Math.PI, Math.PI * 1.5);
            ctx.Arc(x + width - radius, y + radius, radius, Math.PI * 1.5, 0);
            ctx.Arc(x + width - radius, y + height - radius, radius, 0, Math.PI * 0.5);
            ctx.Arc(x + radius, y + height - radius, radius, Math.PI * 0.5, Math.PI);
            ctx.ClosePath();
        }

        /// <summary>
        /// Normalises the name to lower case with hyphens for spaces; a key containing ":trial:" is
        /// reduced to its third colon segment. Example: "mod:trial:frost-king" with default prefix
        /// and suffix looks up "frost-king-title".
        /// </summary>
        private string LocalizeBossTitle(string bossName, string prefix, string suffix)
        {
            if (string.IsNullOrWhiteSpace(bossName)) return bossName;

            string baseName = bossName.ToLowerInvariant().Replace(" ", "-");
            if (baseName.Contains(":trial:"))
            {
                var parts = baseName.Split(':');
                baseName = parts.Length >= 3 ? parts[2] : parts[parts.Length - 1];
            }

            string titleKey = prefix + baseName + suffix;
            string titleResult = LocalizationUtils.GetSafe(titleKey);
            // A result starting with the key's first colon segment plus a colon counts as
            // unresolved, and the input name is returned unchanged.
            if (!string.IsNullOrWhiteSpace(titleResult) &&
                !titleResult.StartsWith(titleKey.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase))
            {
                return titleResult;
            }
            return bossName;
        }

        /// <summary>
        /// Prefers a non-blank ChallengeTypes entry, then the FailedChallenges entry at the same
        /// index, and otherwise returns "unknown".
        /// </summary>
        private string GetChallengeType(int index)
        {
            if (data.ChallengeTypes != null && index >= 0 && index < data.ChallengeTypes.Length &&
                !string.IsNullOrWhiteSpace(data.ChallengeTypes[index]))
            {
                return data.ChallengeTypes[index];
            }

            if (data.FailedChallenges != null && index >= 0 && index < data.FailedChallenges.Length)
            {
                return data.FailedChallenges[index];
            }

            return "unknown";
        }

        /// <summary>
        /// An explicit ChallengePassed flag decides first; otherwise the row fails if its type
        /// appears in FailedChallenges, ignoring case, and passes if not. Example: with no flags
        /// and FailedChallenges ["dodge"], row 0 is "dodge" and fails.
        /// </summary>
        private bool GetChallengePassed(int index, string type)
        {
            if (data.ChallengePassed != null && index >= 0 && index < data.ChallengePassed.Length)
            {
                return data.ChallengePassed[index];
            }

            if (data.FailedChallenges != null)
            {
                for (int i = 0; i < data.FailedChallenges.Length; i++)
                {
                    if (string.Equals(data.FailedChallenges[i], type, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Looks up the name prefix plus the lower-cased type and falls back to the raw type when
        /// the result is blank or still starts with the key's domain segment and a colon.
        /// </summary>
        private string LocalizeChallengeName(string type, string namePrefix)
        {
            if (string.IsNullOrWhiteSpace(type)) return type;
            string key = namePrefix + type.ToLowerInvariant();
            string result = Lang.Get(key);
            if (!string.IsNullOrWhiteSpace(result) &&
                !result.StartsWith(key.Split(':')[0] + ":", StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }
            return type;
        }

        /// <summary>
        /// Treats a lookup as missing when it is blank, echoes the key, or begins with the key's
        /// domain, such as "game:" for "game:foo".
        /// </summary>
        private static bool IsMissingLocalization(string result, string key)
        {
            if (string.IsNullOrWhiteSpace(result)) return true;
            if (string.Equals(result, key, StringComparison.OrdinalIgnoreCase)) return true;
            string prefix = key?.Split(':')[0] ?? "";
            if (!string.IsNullOrWhiteSpace(prefix) && result.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Returns the fallback whenever the lookup counts as missing, so blank keys in config
        /// simply show their fallback text.
        /// </summary>
        private static string GetLocalized(string key, string fallback)
        {
            string result = Lang.Get(key);
            if (string.IsNullOrWhiteSpace(result) || IsMissingLocalization(result, key))
            {
                return fallback;
            }
            return result;
        }

        /// <summary>
        /// Returning true marks the button click as handled.
        /// </summary>
        private bool OnClose()
        {
            TryClose();
            return true;
        }

        /// <summary>Single owner of <see cref="ActiveGui"/>. Closes any open recap and opens
        /// the new one on the main thread.</summary>
        public static void Show(DeathRecapPacket packet, ICoreClientAPI capi)
        {
            // All dialog work is queued onto the main thread, so Show may be called from any
            // thread.
            capi.Event.EnqueueMainThreadTask(() =>
            {
                // A failure while closing or disposing the previous dialog is logged as a warning
                // and does not stop the new one from opening.
                try { if (ActiveGui != null && ActiveGui.IsOpened()) ActiveGui.TryClose(); ActiveGui?.Dispose(); }
                catch(Exception ex) { QuestLog.Warning("system/errors", "[DeathRecapGui] non-critical GUI operation failed: {0}", ex); }
                var gui = new DeathRecapGui(capi, packet);
                // ActiveGui is assigned before TryOpen so the reference is already current when
                // the dialog opens.
                ActiveGui = gui;
                gui.TryOpen();
            }, "deathrecap");
        }
    }

    // ────── Recap layout config structures ──────
    [Serializable]
    public class DeathRecapLayoutConfig
    {
        public string theme;
        /// <summary>
        /// Default title settings show both the boss name and the tier in roman numerals.
        /// </summary>
        public DeathRecapTitleConfig title = new DeathRecapTitleConfig();
        /// <summary>
        /// An empty list is what selects the fixed layout in Compose.
        /// </summary>
        public System.Collections.Generic.List<DeathRecapSectionConfig> sections = new System.Collections.Generic.List<DeathRecapSectionConfig>();
    }

    [Serializable]
    public class DeathRecapTitleConfig
    {
        public bool showBossName = true;
        public bool showTier = true;
        public string tierFormat = "roman";
        public string bossTitlePrefix = "";
        /// <summary>
        /// Appended to the normalised boss name to form the subtitle key, for example "frost-king"
        /// → "frost-king-title".
        /// </summary>
        public string bossTitleSuffix = "-title";
    }

    [Serializable]
    public class DeathRecapSectionConfig
    {
        /// <summary>
        /// Matched case-insensitively against "summary", "stats", "challenges" and "separator".
        /// </summary>
        public string type = "";
        public string labelKey = "";
        public string labelFallback = "";
        /// <summary>
        /// When null, the stats section draws an empty box but still takes its 74 pixels.
        /// </summary>
        public System.Collections.Generic.List<DeathRecapStatField> fields;
        public string headerKey = "";
        public string headerFallback = "";
        public string passedKey = "";
        public string failedKey = "";
        public string passedFallback = "";
        public string failedFallback = "";
        public string allPassedKey = "";
        public string allPassedFallback = "";
        /// <summary>
        /// Prepended to the lower-cased challenge type to form the name lookup key.
        /// </summary>
        public string namePrefix = "";
        public string minLabelKey = "";
        public string secLabelKey = "";
        public string minFallback = "";
        public string secFallback = "";
    }

    [Serializable]
    public class DeathRecapStatField
    {
        public string labelKey = "";
        public string fallback = "";
        /// <summary>
        /// For the "time" value this receives four arguments: minutes, minute label, seconds and
        /// second label.
        /// </summary>
        public string format = "{0}";
        public string value = "";
    }
}
