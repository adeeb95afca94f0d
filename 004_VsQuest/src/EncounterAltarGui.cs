/*
 * Client dialog for an encounter altar, composed entirely from Data by SetupDialog. When Data
 * lists more than one encounter id, the dialog shows a mode selector. Picking a mode copies that
 * encounter's per-index fields into the top-level Data and rebuilds the whole dialog. Difficulty
 * options come from the selected mode's data, and choosing a difficulty swaps its description text
 * in place. Start sends the serialized Data, carrying the chosen encounter and difficulty, to the
 * altar's block entity as packet 5001 and closes. The Start button is disabled while an encounter
 * is active or on cooldown. Nothing is composed until Rebuild is called.
 */
using System;
using System.Collections.Generic;
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using VsQuest.Gui.Theme;

namespace VsQuest
{
    /// <summary>
    /// Encounter Altar GUI built with the Arcanum element stack.
    /// Parchment dialog: title bar, description, status, clickable mode/difficulty rows, Start & Close.
    /// </summary>
    public class EncounterAltarGui : GuiDialogGeneric
    {
        /// <summary>
        /// Element keys used to find the selectors in the composed dialog after it is built.
        /// </summary>
        private const string KeyDifficultySelector = "difficultySelector";
        private const string KeyModeSelector = "modeSelector";
        /// <summary>
        /// Packet id for the start request; the receiving block entity must use the same number.
        /// </summary>
        private const int PacketStartEncounter = 5001;

        /// <summary>
        /// Holds top-level fields for one encounter, plus parallel per-encounter arrays indexed by
        /// mode position for multi-mode altars.
        /// </summary>
        public EncounterAltarGuiData Data { get; set; } = new EncounterAltarGuiData();

        private readonly BlockPos bePos;
        /// <summary>
        /// Recomputed on every SetupDialog from the length of Data.encounterIds.
        /// </summary>
        private bool hasMultipleModes;

        // Track currently selected difficulty and encounter for dynamic updates
        private string selectedDifficulty = "";
        /// <summary>
        /// Empty until the first multi-mode build picks index 0; it survives rebuilds so the chosen
        /// mode stays selected.
        /// </summary>
        private string selectedEncounterId = "";

        public EncounterAltarGui(BlockPos bePos, ICoreClientAPI capi)
            : base("", capi)
        {
            this.bePos = bePos;
        }

        /// <summary>
        /// Must be called after Data is filled in, because the constructor composes nothing.
        /// </summary>
        public void Rebuild()
        {
            SetupDialog();
        }

        // ------------------------------------------------------------------ //
        //  Build dialog                                                       //
        // ------------------------------------------------------------------ //
        private void SetupDialog()
        {
            // A single id, or none, takes the single-mode path, which reads Data's top-level
            // difficulty fields.
            hasMultipleModes = Data?.encounterIds != null && Data.encounterIds.Length > 1;
            if (hasMultipleModes && string.IsNullOrWhiteSpace(selectedEncounterId))
                selectedEncounterId = Data.encounterIds[0];

            string dialogTitle;
            // Title priority: Data.nameKey first, then the selected mode's name key, then the
            // generic title. After OnModeSelected, Data.nameKey already holds the chosen mode's
            // key, so the first branch follows the selection.
            if (!string.IsNullOrWhiteSpace(Data?.nameKey))
            {
                dialogTitle = LocalizationUtils.GetSafe(Data.nameKey);
            }
            else if (hasMultipleModes && Data?.encounterNameKeys != null && Data.encounterNameKeys.Length > 0)
            {
                int titleIdx = (!string.IsNullOrWhiteSpace(selectedEncounterId) && Data.encounterIds != null)
                    ? Array.IndexOf(Data.encounterIds, selectedEncounterId) : -1;
                // An id missing from encounterIds falls back to the first mode's name.
                if (titleIdx < 0) titleIdx = 0;
                dialogTitle = !string.IsNullOrWhiteSpace(Data.encounterNameKeys[titleIdx])
                    ? LocalizationUtils.GetSafe(Data.encounterNameKeys[titleIdx])
                    : LocalizationUtils.GetSafe("brinevan:encounter-gui-title");
            }
            else
            {
                dialogTitle = LocalizationUtils.GetSafe("brinevan:encounter-gui-title");
            }

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            double dialogWidth = 440;
            ElementBounds bgBounds = ElementBounds.Fixed(0, 0, dialogWidth, 0)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            // Width left for content once padding is taken off both sides of the 440-unit dialog.
            double inner = dialogWidth - 2 * GuiStyle.ElementToDialogPadding;

            ElementBounds descBounds     = ElementBounds.Fixed(0, 16, inner, 56);
            // This is a provisional position only; statusBounds is moved further down to sit on
            // the right of the first label row.
            ElementBounds statusBounds    = descBounds.BelowCopy(0, 14, 0, 0).WithFixedHeight(20).WithFixedWidth(140);

            ElementBounds? modeSelectorBounds = null;
            ElementBounds? modeListBounds     = null;
            ElementBounds diffLabelBounds;
            ElementBounds diffListBounds;

            if (hasMultipleModes)
            {
                modeSelectorBounds = statusBounds.BelowCopy(0, 14, 0, 0)
                    .WithFixedHeight(22).WithFixedWidth(inner - 150);
                modeListBounds = modeSelectorBounds.BelowCopy(0, 2, 0, 0)
                    .WithFixedHeight(130).WithFixedWidth(inner);
                diffLabelBounds = modeListBounds.BelowCopy(0, 14, 0, 0)
                    .WithFixedHeight(22).WithFixedWidth(inner);
                diffListBounds = diffLabelBounds.BelowCopy(0, 2, 0, 0)
                    .WithFixedHeight(120).WithFixedWidth(inner);
            }
            else
            {
                diffLabelBounds = statusBounds.BelowCopy(0, 14, 0, 0)
                    .WithFixedHeight(22).WithFixedWidth(inner - 150);
                diffListBounds = diffLabelBounds.BelowCopy(0, 2, 0, 0)
                    .WithFixedHeight(120).WithFixedWidth(inner);
            }

            // Right-aligns the status text and puts it on the mode label's row, or on the
            // difficulty label's row in single-mode. Example: with padding p, inner is 440 − 2p
            // and status starts at inner − 140.
            statusBounds.fixedX = inner - statusBounds.fixedWidth;
            statusBounds.fixedY = hasMultipleModes
                ? modeSelectorBounds!.fixedY
                : diffLabelBounds.fixedY;

            ElementBounds diffDescBounds = ElementBounds.Fixed(0, 6, inner, 56)
                .FixedUnder(diffListBounds, 8);
            // Both buttons share one row under the difficulty description, Start on the right and
            // Close on the left.
            ElementBounds startBtnBounds = ElementBounds.Fixed(0, 0, 160, 32).FixedUnder(diffDescBounds, 18);
            ElementBounds closeBtnBounds = ElementBounds.Fixed(0, 0, 160, 32).FixedUnder(diffDescBounds, 18);
            startBtnBounds.fixedX = inner - 160;
            closeBtnBounds.fixedX = 0;

            // Background bounds fit to these children, so the mode rows are added only when they
            // exist.
            var childElements = new List<ElementBounds>
            {
                descBounds, statusBounds
            };
            if (hasMultipleModes)
            { childElements.Add(modeSelectorBounds!); childElements.Add(modeListBounds!); }
            childElements.Add(diffLabelBounds);
            childElements.Add(diffListBounds);
            childElements.Add(diffDescBounds);
            childElements.Add(startBtnBounds);
            childElements.Add(closeBtnBounds);

            bgBounds.WithChildren(childElements.ToArray());

            // Drops the previous composer so each rebuild replaces the dialog rather than stacking
            // a new one.
            ClearComposers();

            // The background is added before any other element so it is drawn behind them.
            var composer = capi.Gui
                .CreateCompo("encounter-altar-gui", dialogBounds)
                // Background FIRST — behind everything.
                .AddArcanumDialogBackground(bgBounds, true, true)
                .AddDialogTitleBar(dialogTitle, OnTitleBarClose)
                .BeginChildElements(bgBounds);

            var descFont   = CairoFont.WhiteDetailText().WithColor(new[] { 0.79, 0.72, 0.61, 1.0 });
            composer.AddStaticText(
                (!string.IsNullOrWhiteSpace(Data?.descKey) ? LocalizationUtils.GetSafe(Data.descKey) : ""),
                descFont, descBounds, "description");

            string statusStr = BuildStatusText();
            var    statusFont  = CairoFont.WhiteSmallText()
                .WithColor(StatusTextColor())
                .WithOrientation(EnumTextOrientation.Right);
            composer.AddRichtext(statusStr, statusFont, statusBounds, "status");

            var labelFont = CairoFont.WhiteSmallText().WithColor(new[] { 0.92, 0.87, 0.80, 1.0 });

            if (hasMultipleModes)
            {
                composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:encounter-gui-mode"),
                    labelFont, modeSelectorBounds, null);

                var modeOptions = new List<ModeOption>();
                // Missing or shorter per-mode arrays default to false or an empty symbol, and a
                // missing name key shows the raw id.
                for (int i = 0; i < Data.encounterIds.Length; i++)
                {
                    string modeName = Data.encounterNameKeys != null && i < Data.encounterNameKeys.Length
                        ? LocalizationUtils.GetSafe(Data.encounterNameKeys[i])
                        : Data.encounterIds[i];
                    bool isEndless = Data.encounterEndless != null && i < Data.encounterEndless.Length && Data.encounterEndless[i];
                    bool isActive = Data.encounterActive != null && i < Data.encounterActive.Length && Data.encounterActive[i];
                    bool isOnCD = Data.encounterCooldown != null && i < Data.encounterCooldown.Length && Data.encounterCooldown[i];
                    string modeSymbolStr = (Data.encounterModeSymbols != null && i < Data.encounterModeSymbols.Length)
                        ? Data.encounterModeSymbols[i] : "";
                    modeOptions.Add(new ModeOption
                    {
                        id           = Data.encounterIds[i],
                        displayName  = modeName,
                        isEndless    = isEndless,
                        isActive     = isActive,
                        isOnCooldown = isOnCD,
                        symbol       = ParseModeSymbolType(modeSymbolStr),
                    });
                }

                // The selected mode is found by id; an id not in the list selects the first row.
                int selectedModeIndex = 0;
                for (int i = 0; i < modeOptions.Count; i++)
                {
                    if (modeOptions[i].id == selectedEncounterId)
                    { selectedModeIndex = i; break; }
                }

                composer.AddModeSelector(modeOptions, selectedModeIndex, OnModeSelected,
                    modeListBounds!, KeyModeSelector);
            }

            // Single-mode uses Data as is; multi-mode rebuilds the chosen encounter's difficulty
            // arrays from the flat strings.
            var modeData = hasMultipleModes ? ResolveModeData(selectedEncounterId) : Data;
            composer.AddStaticText(LocalizationUtils.GetSafe("brinevan:encounter-gui-difficulty"),
                labelFont, diffLabelBounds, null);

            // Build difficulty options from encounter data
            var difficultyOptions = new List<DifficultyOption>();
            if (modeData?.difficultyIds != null && modeData.difficultyIds.Length > 0)
            {
                for (int i = 0; i < modeData.difficultyIds.Length; i++)
                {
                    string diffName = modeData.difficultyNameKeys != null && i < modeData.difficultyNameKeys.Length
                        ? LocalizationUtils.GetSafe(modeData.difficultyNameKeys[i])
                        : modeData.difficultyIds[i];
                    string diffDescKey = modeData.difficultyDescKeys != null && i < modeData.difficultyDescKeys.Length
                        ? modeData.difficultyDescKeys[i] ?? ""
                        : "";
                    // With no symbol array, the difficulty id itself is parsed as a symbol name;
                    // unknown names become Sand.
                    string symbolStr = modeData.difficultySymbols != null && i < modeData.difficultySymbols.Length
                        ? modeData.difficultySymbols[i]
                        : modeData.difficultyIds[i]; // fallback to ID matching

                    difficultyOptions.Add(new DifficultyOption
                    {
                        id          = modeData.difficultyIds[i],
                        displayName = diffName,
                        descKey     = diffDescKey,
                        symbol      = ParseDifficultySymbolType(symbolStr),
                    });
                }
                // Pre-select the first (lowest) difficulty
                selectedDifficulty = difficultyOptions[0].id;
            }

            // Index 0 is highlighted here, matching the selectedDifficulty set above.
            composer.AddDifficultySelector(difficultyOptions, 0, OnDifficultySelected,
                diffListBounds, KeyDifficultySelector);

            var diffDescFont = CairoFont.WhiteDetailText().WithColor(new[] { 0.69, 0.64, 0.55, 0.9 });
            string initialDiffDesc = (difficultyOptions.Count > 0 && !string.IsNullOrWhiteSpace(difficultyOptions[0].descKey))
                ? LocalizationUtils.GetSafe(difficultyOptions[0].descKey) : "";
            composer.AddStaticText(initialDiffDesc, diffDescFont, diffDescBounds, "diffDesc");

            composer.AddArcanumButton(LocalizationUtils.GetSafe("brinevan:encounter-gui-start"), OnButtonStart,
                startBtnBounds, ArcanumButtonStyle.Primary, "startBtn");

            composer.AddArcanumButton(LocalizationUtils.GetSafe("brinevan:encounter-gui-close"), OnButtonClose,
                closeBtnBounds, ArcanumButtonStyle.Secondary, "closeBtn");

            composer.EndChildElements().Compose();

            SingleComposer = composer;

            bool encounterActive = Data?.isActive ?? false;
            // Any active mode counts as active, not only the selected one.
            if (!encounterActive && hasMultipleModes && Data?.encounterActive != null)
            {
                for (int i = 0; i < Data.encounterActive.Length; i++)
                {
                    if (Data.encounterActive[i]) { encounterActive = true; break; }
                }
            }
            // Cooldown is read from the top-level Data, which reflects the selected mode once
            // OnModeSelected has run.
            bool onCooldown = !encounterActive && Data?.isOnCooldown == true;
            if (encounterActive || onCooldown)
            {
                var startBtn = SingleComposer.GetElement("startBtn") as ArcanumButton;
                if (startBtn != null) startBtn.Enabled = false;
            }
        }

        // ------------------------------------------------------------------ //
        //  Multi-mode helpers                                                 //
        // ------------------------------------------------------------------ //

        private EncounterAltarGuiData ResolveModeData(string encId)
        {
            // Returns Data itself when there are no ids or encId is not among them.
            if (Data?.encounterIds == null) return Data;
            int idx = Array.IndexOf(Data.encounterIds, encId);
            if (idx < 0) return Data;

            string[]? difficultyIds      = null;
            string[]? difficultyNameKeys  = null;
            string[]? difficultyDescKeys  = null;
            string[]? difficultySymbols   = null;

            // Each flat entry packs one encounter's list with '|'. Example: "easy|hard" becomes
            // ["easy","hard"]. A null, empty or missing entry leaves that list null, which gives
            // the mode no difficulty options.
            if (Data.encounterDifficultyIdsFlat != null && idx < Data.encounterDifficultyIdsFlat.Length
                && !string.IsNullOrEmpty(Data.encounterDifficultyIdsFlat[idx]))
            {
                difficultyIds = Data.encounterDifficultyIdsFlat[idx].Split('|');
            }
            if (Data.encounterDifficultyNameKeysFlat != null && idx < Data.encounterDifficultyNameKeysFlat.Length
                && !string.IsNullOrEmpty(Data.encounterDifficultyNameKeysFlat[idx]))
            {
                difficultyNameKeys = Data.encounterDifficultyNameKeysFlat[idx].Split('|');
            }
            if (Data.encounterDifficultyDescKeysFlat != null && idx < Data.encounterDifficultyDescKeysFlat.Length
                && !string.IsNullOrEmpty(Data.encounterDifficultyDescKeysFlat[idx]))
            {
                difficultyDescKeys = Data.encounterDifficultyDescKeysFlat[idx].Split('|');
            }
            if (Data.encounterDifficultySymbolsFlat != null && idx < Data.encounterDifficultySymbolsFlat.Length
                && !string.IsNullOrEmpty(Data.encounterDifficultySymbolsFlat[idx]))
            {
                difficultySymbols = Data.encounterDifficultySymbolsFlat[idx].Split('|');
            }

            // A missing name key falls back to the encounter id; other missing fields become
            // empty, false or wave 0.
            return new EncounterAltarGuiData
            {
                encounterId     = encId,
                nameKey         = Data.encounterNameKeys       != null && idx < Data.encounterNameKeys.Length       ? Data.encounterNameKeys[idx]       : encId,
                descKey         = Data.encounterDescKeys       != null && idx < Data.encounterDescKeys.Length       ? Data.encounterDescKeys[idx]       : "",
                difficultyIds   = difficultyIds,
                difficultyNameKeys = difficultyNameKeys,
                difficultyDescKeys = difficultyDescKeys,
                difficultySymbols  = difficultySymbols,
                isActive        = Data.encounterActive         != null && idx < Data.encounterActive.Length         ? Data.encounterActive[idx]         : false,
                isOnCooldown    = Data.encounterCooldown       != null && idx < Data.encounterCooldown.Length       ? Data.encounterCooldown[idx]       : false,
                currentWave     = Data.encounterCurrentWave    != null && idx < Data.encounterCurrentWave.Length    ? Data.encounterCurrentWave[idx]    : 0,
                totalWaves      = Data.encounterTotalWaves     != null && idx < Data.encounterTotalWaves.Length     ? Data.encounterTotalWaves[idx]     : 0,
            };
        }

        /// <summary>
        /// Copies the merged mode into the top-level Data so the title, description, status and
        /// Start gating all follow the new mode, then rebuilds.
        /// </summary>
        private void OnModeSelected(string encId)
        {
            selectedEncounterId = encId;
            var merged = ResolveModeData(encId);
            Data.encounterId     = merged.encounterId;
            Data.nameKey         = merged.nameKey;
            Data.descKey         = merged.descKey;
            Data.difficultyIds   = merged.difficultyIds;
            Data.difficultyNameKeys = merged.difficultyNameKeys;
            Data.difficultyDescKeys = merged.difficultyDescKeys;
            Data.isActive        = merged.isActive;
            Data.isOnCooldown    = merged.isOnCooldown;
            Data.currentWave     = merged.currentWave;
            Data.totalWaves      = merged.totalWaves;
            // Cleared so the rebuild pre-selects the first difficulty of the new mode.
            selectedDifficulty   = "";
            SetupDialog();
        }

        // ------------------------------------------------------------------ //
        //  Symbol parsing (string → enum)                                    //
        // ------------------------------------------------------------------ //
        private static ModeSymbolType ParseModeSymbolType(string symbol)
        {
            // Parsing ignores case; an empty or unknown name becomes Gate.
            if (Enum.TryParse<ModeSymbolType>(symbol, ignoreCase: true, out var result))
                return result;
            return ModeSymbolType.Gate;
        }

        /// <summary>
        /// Updates only the stored choice and the description label, without rebuilding the dialog.
        /// </summary>
        private void OnDifficultySelected(string code)
        {
            selectedDifficulty = code;

            // Find the DifficultySelector element and get the desc key
            var selector = SingleComposer?.GetElement(KeyDifficultySelector) 
                as GuiElementDifficultySelector;
            if (selector == null) return;

            string descKey = selector.GetSelectedDescKey();
            if (string.IsNullOrWhiteSpace(descKey)) return;

            string desc = LocalizationUtils.GetSafe(descKey);
            // A lookup that returns the key unchanged is treated as untranslated, and the previous
            // description stays shown.
            if (string.IsNullOrWhiteSpace(desc) || desc == descKey) return;

            var diffDescLabel = SingleComposer.GetElement("diffDesc") as GuiElementStaticText;
            if (diffDescLabel != null)
            {
                diffDescLabel.SetValue(desc);
                // ReCompose redraws the changed label text.
                SingleComposer?.ReCompose();
            }
        }

        // ------------------------------------------------------------------ //
        //  Symbol parsing (string → enum)                                    //
        // ------------------------------------------------------------------ //
        private static DifficultySymbolType ParseDifficultySymbolType(string symbolId)
        {
            // Parsing ignores case; an empty or unknown name becomes Sand.
            if (Enum.TryParse<DifficultySymbolType>(symbolId, ignoreCase: true, out var result))
                return result;
            return DifficultySymbolType.Sand;
        }

        // ------------------------------------------------------------------ //
        //  Status helpers                                                     //
        // ------------------------------------------------------------------ //
        private string BuildStatusText()
        {
            if (Data == null) return "";

            if (Data.isActive)
            {
                // Waves are shown one-based. Example: currentWave 0 with totalWaves 5 displays 1
                // of 5.
                if (Data.totalWaves > 0)
                    return LocalizationUtils.GetSafe("brinevan:encounter-status-progress-waves",
                        Data.currentWave + 1, Data.totalWaves);
                return LocalizationUtils.GetSafe("brinevan:encounter-status-progress",
                    Data.currentWave + 1);
            }
            else if (Data.isOnCooldown)
            {
                return LocalizationUtils.GetSafe("brinevan:encounter-status-cooldown");
            }
            else
            {
                return LocalizationUtils.GetSafe("brinevan:encounter-status-ready");
            }
        }

        /// <summary>
        /// Colours match the three states in BuildStatusText: active, cooldown and ready.
        /// </summary>
        private double[] StatusTextColor()
        {
            if (Data?.isActive == true)    return new[] { 0.61, 0.77, 0.90, 1.0 }; // light blue
            if (Data?.isOnCooldown == true) return new[] { 0.54, 0.49, 0.41, 1.0 }; // muted gray
            return new[] { 0.77, 0.54, 0.28, 1.0 }; // amber accent
        }

        // ------------------------------------------------------------------ //
        //  Button callbacks                                                   //
        // ------------------------------------------------------------------ //
        private bool OnButtonStart()
        {
            // Stops here with a chat hint when no difficulty is chosen; returning true keeps the
            // click handled.
            if (string.IsNullOrWhiteSpace(selectedDifficulty))
            {
                capi.ShowChatMessage(LocalizationUtils.GetSafe("brinevan:encounter-msg-select-difficulty"));
                return true;
            }

            // Single-mode keeps whatever encounterId Data already carried.
            Data.encounterId    = hasMultipleModes ? selectedEncounterId : Data.encounterId;
            Data.difficultyId   = selectedDifficulty;
            // The whole Data object is serialized, including every per-mode array, not just the
            // two chosen ids.
            capi.Network.SendBlockEntityPacket(bePos, PacketStartEncounter,
                SerializerUtil.Serialize(Data));
            TryClose();
            return true;
        }

        private bool OnButtonClose()
        {
            TryClose();
            return true;
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }
    }
}
