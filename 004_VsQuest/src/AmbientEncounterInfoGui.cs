/*
 * Shows a modal dialog describing one ambient encounter: an optional summary, a cycle countdown
 * with a text progress bar, and one status line per boss, built from an AmbientEncounterInfoData
 * snapshot passed in at construction. Opening the dialog triggers Compose, which stacks every
 * element downward by repeatedly taking a copy of the previous element's bounds placed below it.
 * Wrapped text heights are estimated with MeasureWrappedTextHeight so that multi-line blocks get
 * enough vertical room. Both the title bar close and the close button end in TryClose.
 */
using System;
using System.Text;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace VsQuest
{
    /// <summary>
    /// Detail view for an ambient encounter: cycle countdown and boss roster with their states.
    /// </summary>
    public class AmbientEncounterInfoGui : GuiDialogGeneric
    {
        private AmbientEncounterInfoData data;
        private readonly BlockPos bePos;

        /// <summary>
        /// Colours are RGBA components in the 0 to 1 range, passed to CairoFont.WithColor.
        /// </summary>
        private static readonly double[] AccentBright = new double[] { 0.89, 0.66, 0.42, 1.0 };
        private static readonly double[] Accent = new double[] { 0.77, 0.54, 0.28, 1.0 };
        private static readonly double[] TextMuted = new double[] { 0.56, 0.50, 0.42, 1.0 };
        private static readonly double[] TextSecondary = new double[] { 0.79, 0.72, 0.61, 1.0 };

        public AmbientEncounterInfoGui(BlockPos bePos, AmbientEncounterInfoData data, ICoreClientAPI capi)
            : base(Lang.Get("brinevan:ambient-info-title"), capi)
        {
            this.bePos = bePos;
            this.data = data;
        }

        public override void OnGuiOpened()
        {
            // The dialog is rebuilt each time it opens, so it reflects the data held at that
            // moment.
            Compose();
        }

        private void Compose()
        {
            // Dropping the old composers first keeps repeated opens from stacking duplicate
            // layouts.
            ClearComposers();

            double dialogWidth = 540;

            ElementBounds dialogBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            dialogBounds.BothSizing = ElementSizing.FitToChildren;

            ElementBounds bgBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            ElementBounds titleBarBounds = ElementBounds.Fixed(0, 30, dialogWidth - 40, 30);
            ElementBounds buttonRowBounds = ElementBounds
                .FixedSize(0, 0)
                .WithAlignment(EnumDialogArea.RightFixed)
                .WithFixedPadding(20, 4);

            // titleBarBounds is reassigned below and works as a moving layout cursor: each section
            // is placed relative to its last value.
            dialogBounds.WithChildren(titleBarBounds, buttonRowBounds);

            SingleComposer = capi.Gui
                .CreateCompo("brinevan-ambient-info", bgBounds)
                .AddArcanumDialogBackground(dialogBounds, true, true)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(dialogBounds);

            // Summary paragraph.
            string summary = LocalizationUtils.GetSafe(data?.encounterDescKey);
            // A lookup that returns the key unchanged counts as having no translation, so no
            // summary block is drawn.
            if (summary == data?.encounterDescKey) summary = "";
            if (!string.IsNullOrWhiteSpace(summary))
            {
                double innerWidth = dialogWidth - 40;
                double summaryHeight = MeasureWrappedTextHeight(summary, CairoFont.WhiteSmallText(), innerWidth);
                // The block is at least 40 units tall. Otherwise it is the measured wrapped height
                // plus 10 units of slack.
                titleBarBounds = ElementBounds.Fixed(0, 10, innerWidth, Math.Max(40, summaryHeight + 10));

                SingleComposer.AddStaticText(summary, CairoFont.WhiteSmallText(),
                    titleBarBounds);
            }
            else
            {
                // With no summary, a zero-height anchor at y 10 keeps the header placement the
                // same, just without the gap the text would take.
                titleBarBounds = ElementBounds.Fixed(0, 10, dialogWidth - 40, 0);
            }

            // Cycle / countdown header.
            titleBarBounds = titleBarBounds.BelowCopy(0, 12, 0, 0)
                .WithFixedSize(dialogWidth - 40, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-info-cycle-header"),
                CairoFont.WhiteDetailText().WithColor(Accent), titleBarBounds);

            string cycleText = BuildCycleText();
            double cycleHeight = MeasureWrappedTextHeight(cycleText, CairoFont.WhiteDetailText(),
                dialogWidth - 40);
            titleBarBounds = titleBarBounds.BelowCopy(0, 2, 0, 0)
                .WithFixedSize(dialogWidth - 40, Math.Max(48, cycleHeight + 10));
            SingleComposer.AddStaticText(cycleText,
                CairoFont.WhiteDetailText().WithColor(TextSecondary),
                titleBarBounds, "cycleText");

            // Bosses header.
            titleBarBounds = titleBarBounds.BelowCopy(0, 14, 0, 0)
                .WithFixedSize(dialogWidth - 40, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-info-bosses-header"),
                CairoFont.WhiteDetailText().WithColor(Accent), titleBarBounds);

            // Boss roster list.
            string[] bosses = data?.bossKeys;
            if (bosses != null && bosses.Length > 0)
            {
                for (int i = 0; i < bosses.Length; i++)
                {
                    string key = bosses[i];
                    // A boss whose index is past the end of bossEnabled, or when that array is
                    // null, is treated as disabled.
                    bool enabled = i < (data?.bossEnabled?.Length ?? 0) && data.bossEnabled[i];
                    // The active boss is matched by key, ignoring case.
                    bool active = string.Equals(key, data?.activeBossKey, StringComparison.OrdinalIgnoreCase);
                    string nameKey = (data?.bossNameKeys != null && i < data.bossNameKeys.Length)
                        ? data.bossNameKeys[i]
                        : null;
                    string name = !string.IsNullOrWhiteSpace(nameKey)
                        ? LocalizationUtils.GetSafe(nameKey)
                        : key;
                    // The display name falls back to the raw boss key when there is no name key or
                    // its lookup returns the key itself.
                    if (name == nameKey) name = key;
                    string descKey = (data?.bossDescKeys != null && i < data.bossDescKeys.Length)
                        ? data.bossDescKeys[i]
                        : null;
                    string desc = !string.IsNullOrWhiteSpace(descKey)
                        ? LocalizationUtils.GetSafe(descKey)
                        : "";
                    // A description whose lookup returns the key itself becomes empty.
                    if (desc == descKey) desc = "";

                    titleBarBounds = titleBarBounds.BelowCopy(0, 4, 0, 0)
                        .WithFixedSize(dialogWidth - 40, 24);

                    // Status priority: the active boss shows dead or active depending on bossDead;
                    // any other boss shows waiting if enabled and disabled if not.
                    string statusKey = active
                        ? (data.bossDead ? "brinevan:ambient-info-status-dead" : "brinevan:ambient-info-status-active")
                        : (enabled ? "brinevan:ambient-info-status-waiting" : "brinevan:ambient-info-status-disabled");
                    string statusStr = LocalizationUtils.GetSafe(statusKey);
                    string line = $"{name} — {statusStr}";

                    // The active boss is drawn in the larger bright accent font, enabled bosses in
                    // plain white, and disabled ones in muted small text.
                    CairoFont f = active
                        ? CairoFont.WhiteDetailText().WithColor(AccentBright)
                        : (enabled
                            ? CairoFont.WhiteSmallText()
                            : CairoFont.WhiteSmallText().WithColor(TextMuted));
                    SingleComposer.AddStaticText(line, f, titleBarBounds);
                }
            }

            // Footer hint.
            titleBarBounds = titleBarBounds.BelowCopy(0, 12, 0, 0)
                .WithFixedSize(dialogWidth - 40, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-info-footer"),
                CairoFont.WhiteSmallText().WithColor(TextMuted), titleBarBounds);

            // Close button.
            SingleComposer.AddSmallButton(
                LocalizationUtils.GetSafe("brinevan:ambient-info-close"),
                OnButtonClose,
                buttonRowBounds.FixedUnder(titleBarBounds, 12),
                EnumButtonStyle.Normal
            );

            SingleComposer
                .EndChildElements()
                .Compose();
        }

        // ---- Wrap-aware text measurement ----

        private double MeasureWrappedTextHeight(string text, CairoFont font, double maxWidth)
        {
            // Empty text or a non-positive width takes no height.
            if (string.IsNullOrWhiteSpace(text) || maxWidth <= 0) return 0;
            double lineHeight = font.GetFontExtents().Height;
            double total = 0;
            // Greedy word wrap: each newline-separated paragraph is filled word by word, and a
            // line is counted each time the next word would overflow maxWidth. For example, words
            // A B C where "A B" fits but "A B C" does not give two lines.
            string[] paragraphs = text.Split('\n');
            foreach (string paragraph in paragraphs)
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    // A blank paragraph still occupies one line, matching an empty line in the
                    // rendered text.
                    total += lineHeight;
                    continue;
                }
                string[] words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                StringBuilder cur = new StringBuilder();
                foreach (string word in words)
                {
                    string trial = cur.Length > 0 ? cur + " " + word : word;
                    if (font.GetTextExtents(trial).Width <= maxWidth)
                    {
                        if (cur.Length > 0) cur.Append(' ');
                        cur.Append(word);
                    }
                    else
                    {
                        if (cur.Length > 0)
                        {
                            total += lineHeight;
                            cur.Clear();
                        }
                        // A word that is wider than maxWidth on its own still starts a fresh line.
                        // It is counted as one line when the next word or the paragraph end
                        // flushes it.
                        cur.Append(word);
                    }
                }
                // Flushes the partly filled last line of the paragraph.
                if (cur.Length > 0) total += lineHeight;
            }
            return total;
        }

        private string BuildCycleText()
        {
            if (data == null) return "";
            StringBuilder sb = new StringBuilder();
            // The respawn countdown appears only while the boss is dead and hours remain.
            // AppendLine puts the bar on the following line.
            if (data.bossDead && data.respawnHoursLeft > 0)
            {
                string respawnText = LocalizationUtils.GetSafe("brinevan:ambient-info-respawn", data.respawnHoursLeft);
                sb.AppendLine(respawnText);
            }
            if (data.rotationDays > 0)
            {
                // Progress is the fraction of the rotation already elapsed, clamped to 0..1, so a
                // daysLeft larger than rotationDays shows an empty bar.
                double progress = 1 - (data.daysLeft / data.rotationDays);
                if (progress < 0) progress = 0;
                if (progress > 1) progress = 1;
                // The bar is always 20 characters long. A progress of 0.7 gives 14 '#' and 6 '-'.
                int filled = (int)Math.Round(progress * 20);
                int remain = 20 - filled;
                string bar = new string('#', filled) + new string('-', remain);
                string daysText = LocalizationUtils.GetSafe("brinevan:ambient-info-days-left", data.daysLeft, data.rotationDays);
                sb.Append($"[{bar}] {daysText}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// The title bar close uses the same path as the button, ignoring its bool result.
        /// </summary>
        private void OnTitleBarClose() => OnButtonClose();

        private bool OnButtonClose()
        {
            TryClose();
            // Returning true tells the button handler the click was handled.
            return true;
        }
    }
}
