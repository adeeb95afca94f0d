/*
 * Shows and edits the settings of one ambient encounter block entity, located at bePos, in a
 * client dialog. Compose builds the widget layout from the current Data and then calls
 * UpdateFromServer to fill in the widget values. Switch and dropdown callbacks write straight into
 * Data, but only while the updating flag is false, so values set by code during UpdateFromServer
 * are not copied back. OnButtonSave builds a new data object from Data plus the number inputs and
 * sends it to the block entity as packet 2101. OnButtonRespawn sends packet 2104 with no payload.
 * UpdateFromServer only sets values on widgets that already exist; the layout is built only in
 * Compose.
 */
using ArcanumLib.Gui.Controls;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// GUI for configuring one ambient encounter block. Encounter ID is read-only.
    /// </summary>
    public class AmbientEncounterControlGui : GuiDialogGeneric
    {
        /// <summary>
        /// Block entity position that both outgoing packets are addressed to.
        /// </summary>
        private readonly BlockPos bePos;

        /// <summary>
        /// True while UpdateFromServer is pushing values into widgets. Every callback checks it
        /// before touching Data, and OnButtonSave does nothing while it is set.
        /// </summary>
        private bool updating;

        /// <summary>
        /// Shared state for the whole dialog. Compose reads it to decide which rows exist,
        /// callbacks change it in place, and UpdateFromServer replaces the reference. Callbacks
        /// read Data when they fire, so after a replacement their writes go to the new object.
        /// </summary>
        public AmbientEncounterControlData Data = new();

        public AmbientEncounterControlGui(BlockPos bePos, ICoreClientAPI capi)
            : base(Lang.Get("brinevan:ambient-gui-title"), capi)
        {
            this.bePos = bePos;
        }
       
        /// <summary>
        /// The layout is rebuilt on every open, so it matches the boss list and hasTiers flag in
        /// Data at that moment.
        /// </summary>
        public override void OnGuiOpened()
        {
            Compose();
        }

        private void Compose()
        {
            // Removes the previous composer so reopening the dialog does not stack a second layout
            // on top of the first.
            this.ClearComposers();

            // Padding inside the dialog
            ElementBounds backPanel = ElementBounds.Fill
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);
            // Lets the panel grow to fit however many boss rows get added.
            backPanel.BothSizing = ElementSizing.FitToChildren;

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.RightMiddle)
                .WithFixedAlignmentOffset(-20, 0);

            // rowBounds works as a moving cursor: each row is a BelowCopy of the one before it,
            // and the negative offsets pull a value row up toward its label.
            ElementBounds rowBounds = ElementBounds.Fixed(0, 30, 620, 30);
            ElementBounds leftButtonBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.LeftFixed).WithFixedPadding(20, 4);
            ElementBounds centerButtonBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.CenterFixed).WithFixedPadding(20, 4);
            ElementBounds rightButtonBounds = ElementBounds.FixedSize(0, 0).WithAlignment(EnumDialogArea.RightFixed).WithFixedPadding(20, 4);

            // The three button bounds are children of the panel, so FixedUnder at the end
            // positions them inside it.
            backPanel.WithChildren(new[] { rowBounds, leftButtonBounds, centerButtonBounds, rightButtonBounds });

            SingleComposer = capi.Gui
                .CreateCompo("brinevan-ambient-control", dialogBounds)
                .AddArcanumDialogBackground(backPanel, true, true)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(backPanel);

            // Encounter ID (read-only)
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-field-encounter-id"), CairoFont.WhiteDetailText(), rowBounds);
            rowBounds = rowBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(420, 29);
            // If Data or its id is null, the read-only field shows an empty string instead.
            SingleComposer.AddStaticText(Data?.encounterId ?? "", CairoFont.WhiteSmallText(), rowBounds);

            string[] bossKeys = Data?.bossKeys;
            bool[] bossEnabled = Data?.bossEnabled;

            // The whole boss section is built only when there is at least one boss key. Otherwise
            // the layout goes straight to the Y offset row, and the leash inputs and dropdowns
            // never exist.
            if (bossKeys != null && bossKeys.Length > 0)
            {
                rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30);
                SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-bosses-toggle"), CairoFont.WhiteDetailText(), rowBounds);

                for (int idx = 0; idx < bossKeys.Length; idx++)
                {
                    string bossKey = bossKeys[idx];
                    // A null or shorter bossEnabled array leaves the extra switches off. For
                    // example, with 3 keys and 2 flags, index 2 starts as false.
                    bool isEnabled = idx < (bossEnabled?.Length ?? 0) && bossEnabled[idx];
                    string switchKey = $"bossToggle_{idx}";
                    // The lambda captures this per-iteration copy. A C# for loop shares a single
                    // idx variable across all iterations, so capturing idx would give every switch
                    // the final value.
                    int bossIndex = idx;
                    rowBounds = rowBounds.BelowCopy(0, 4, 0, 0).WithFixedSize(420, 28);

                    ElementBounds switchBounds = ElementBounds.Fixed(300, rowBounds.fixedY, 40, 24);
                    SingleComposer.AddStaticText(bossKey, CairoFont.WhiteSmallText(), rowBounds);
                    // The toggle only writes when Data.bossEnabled exists and is long enough for
                    // this index; otherwise Data stays unchanged.
                    SingleComposer.AddSwitch(value => { if (!updating && Data.bossEnabled is { } be && bossIndex < be.Length) be[bossIndex] = value; }, switchBounds, switchKey, size: 30, padding: 4);
                    GuiElementSwitch sw = SingleComposer.GetSwitch(switchKey);
                    // Sets the initial state here; UpdateFromServer sets every switch again after
                    // the composer is composed.
                    if (sw != null) sw.SetValue(isEnabled);
                }

                // Tier dropdown
                if (Data?.hasTiers == true)
                {
                    rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30);
                    SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-tier"), CairoFont.WhiteDetailText(), rowBounds);
                    // The codes are the tier numbers themselves; the dropdown callback parses them
                    // back into Data.tier.
                    string[] tierCodes = { "1", "2", "3" };
                    // Tier display names come from the data; fallback is the lang entry, then "Tier N".
                    string[] tierDisplayNames = new string[3];
                    // Names from the data are used only when exactly three are given. A blank
                    // entry falls back to "Tier N".
                    if (Data?.tierDisplayNames is { Length: 3 } asModule)
                    {
                        for (int ti = 0; ti < 3; ti++) tierDisplayNames[ti] = string.IsNullOrWhiteSpace(asModule[ti]) ? $"Tier {ti + 1}" : asModule[ti];
                    }
                    else
                    {
                        for (int ti = 0; ti < 3; ti++)
                        {
                            string safe = LocalizationUtils.GetSafe($"brinevan:ambient-gui-tier-{ti + 1}");
                            // A lookup result equal to the key itself counts as missing, as does a
                            // blank result; both become "Tier N".
                            tierDisplayNames[ti] = !string.IsNullOrWhiteSpace(safe) && safe != $"brinevan:ambient-gui-tier-{ti + 1}" ? safe : $"Tier {ti + 1}";
                        }
                    }
                    // Clamps the tier to an index from 0 to 2. For example, tier 0 gives -1 and
                    // then 0, tier 5 gives 4 and then 2, and null Data gives tier 1 and index 0.
                    int tierSelIndex = Math.Max(0, Math.Min(2, (Data?.tier ?? 1) - 1));
                    rowBounds = rowBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(300, 30);
                    SingleComposer.AddDropDown(tierCodes, tierDisplayNames, tierSelIndex, (code, selected) =>
                    {
                        // Ignores codes that fail to parse or are below 1; with the fixed codes
                        // here, only 1 to 3 arrive.
                        if (!updating && int.TryParse(code, out int chosen) && chosen >= 1) Data.tier = chosen;
                    }, rowBounds, "tierDropdown");
                }

                // Boss selection dropdown
                rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30);
                SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-active-boss"), CairoFont.WhiteDetailText(), rowBounds);

                // The dropdown values are the raw boss keys; only the display names are localized.
                string[] dropKeys = new string[bossKeys.Length];
                string[] dropNames = new string[bossKeys.Length];
                int activeIndex = 0;
                for (int i = 0; i < bossKeys.Length; i++)
                {
                    dropKeys[i] = bossKeys[i];
                    // Prefer the localized boss name; falls back to the raw boss key when none is registered.
                    int idx = i;
                    // bossNameKeys may be null or shorter than bossKeys; the pattern captures its
                    // length so the index check is safe.
                    string langKey = (Data?.bossNameKeys is { Length: var nk } && idx < nk) ? Data.bossNameKeys[idx] : null;
                    string localized = !string.IsNullOrWhiteSpace(langKey) ? LocalizationUtils.GetSafe(langKey) : bossKeys[i];
                    // A blank lookup result, or one that just echoes the lang key back, falls back
                    // to the raw boss key.
                    if (string.IsNullOrWhiteSpace(localized) || localized == langKey) localized = bossKeys[i];
                    dropNames[i] = localized;
                    // The match ignores case, and without a break the last matching key wins. With
                    // no match, the first boss is selected.
                    if (string.Equals(bossKeys[i], Data?.activeBossKey, StringComparison.OrdinalIgnoreCase))
                        activeIndex = i;
                }

                rowBounds = rowBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(300, 30);
                SingleComposer.AddDropDown(dropKeys, dropNames, activeIndex, (code, selected) =>
                {
                    // Reacts only to a selection event and stores the chosen boss key as is.
                    if (!updating && selected && Data.bossKeys != null)
                        Data.activeBossKey = code;
                }, rowBounds, "activeBossDropdown");

                // Leash ranges: one shared value for all bosses.
                rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30);
                // A single pair of inputs stands for every boss. OnButtonSave copies each value
                // into every entry of the per-boss arrays.
                SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-leash-ranges"), CairoFont.WhiteDetailText(), rowBounds);
                rowBounds = rowBounds.BelowCopy(0, -6, 0, 0).WithFixedSize(420, 28);

                SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-leash-combat"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 80, 24), null);
                // These inputs have no change callback; their values are read only when Save is
                // pressed.
                SingleComposer.AddNumberInput(ElementBounds.Fixed(90, rowBounds.fixedY, 80, 24), null, CairoFont.WhiteDetailText(), "leashRangeAll");
                SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-leash-ooc"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(200, rowBounds.fixedY, 80, 24), null);
                SingleComposer.AddNumberInput(ElementBounds.Fixed(290, rowBounds.fixedY, 80, 24), null, CairoFont.WhiteDetailText(), "oocLeashRangeAll");

                float seedLeash = 0f;
                float seedOoc = 0f;
                if (bossKeys.Length > 0)
                {
                    // The first boss's ranges seed the shared inputs. If the array is missing or
                    // empty, the input shows 0.
                    seedLeash = 0 < (Data?.bossLeashRanges?.Length ?? 0) ? Data.bossLeashRanges[0] : 0f;
                    seedOoc = 0 < (Data?.bossOutOfCombatLeashRanges?.Length ?? 0) ? Data.bossOutOfCombatLeashRanges[0] : 0f;
                }

                (SingleComposer.GetNumberInput("leashRangeAll"))?.SetValue(seedLeash);
                (SingleComposer.GetNumberInput("oocLeashRangeAll"))?.SetValue(seedOoc);
            }

            // Y offset
            rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30);
            // tmpBounds keeps the label position, while rowBounds is reassigned inside the
            // AddNumberInput argument to the value row below it.
            var tmpBounds = rowBounds;
            SingleComposer
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-field-y-offset"), CairoFont.WhiteDetailText(), tmpBounds)
                .AddNumberInput(rowBounds = tmpBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), "yOffset");

            // Arena settings (applies to the whole encounter).
            rowBounds = rowBounds.BelowCopy(0, 10, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-title"), CairoFont.WhiteDetailText(), rowBounds);

            rowBounds = rowBounds.BelowCopy(0, 4, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-enabled"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 520, 24), null);
            // The arena switches write Data as soon as they change, while the arena number inputs
            // are read only at save time.
            SingleComposer.AddSwitch(value => { if (!updating) Data.arenaEnabled = value; }, ElementBounds.Fixed(560, rowBounds.fixedY, 40, 24), "arenaEnabled", size: 30, padding: 4);

            rowBounds = rowBounds.BelowCopy(0, 2, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-keep-inventory"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 520, 24), null);
            SingleComposer.AddSwitch(value => { if (!updating) Data.arenaKeepInventory = value; }, ElementBounds.Fixed(560, rowBounds.fixedY, 40, 24), "arenaKeepInventory", size: 30, padding: 4);

            rowBounds = rowBounds.BelowCopy(0, 2, 0, 0).WithFixedSize(620, 24);
            // This label reuses the same lang key as the encounter Y offset row above.
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-field-y-offset"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 200, 24), null);
            SingleComposer.AddNumberInput(ElementBounds.Fixed(210, rowBounds.fixedY, 100, 24), null, CairoFont.WhiteDetailText(), "arenaYOffset");

            rowBounds = rowBounds.BelowCopy(0, 2, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-respawn-radius"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 200, 24), null);
            SingleComposer.AddNumberInput(ElementBounds.Fixed(210, rowBounds.fixedY, 100, 24), null, CairoFont.WhiteDetailText(), "arenaRespawnRadius");

            rowBounds = rowBounds.BelowCopy(0, 2, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-spawn-delay"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 200, 24), null);
            // The value is a delay in milliseconds and is cast to int when saved.
            SingleComposer.AddNumberInput(ElementBounds.Fixed(210, rowBounds.fixedY, 100, 24), null, CairoFont.WhiteDetailText(), "arenaSpawnDelayMs");

            rowBounds = rowBounds.BelowCopy(0, 2, 0, 0).WithFixedSize(620, 24);
            SingleComposer.AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-pvp-disabled"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, rowBounds.fixedY, 520, 24), null);
            SingleComposer.AddSwitch(value => { if (!updating) Data.arenaPvpDisabled = value; }, ElementBounds.Fixed(560, rowBounds.fixedY, 40, 24), "arenaPvpDisabled", size: 30, padding: 4);

            // Buttons
            SingleComposer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:ambient-gui-close"), OnButtonClose, leftButtonBounds.FixedUnder(rowBounds, 10), EnumButtonStyle.Normal);
            // All three buttons sit 10 units under the last arena row.
            SingleComposer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:ambient-gui-respawn"), OnButtonRespawn, centerButtonBounds.FixedUnder(rowBounds, 10), EnumButtonStyle.Normal);
            SingleComposer.AddSmallButton(LocalizationUtils.GetSafe("brinevan:ambient-gui-save"), OnButtonSave, rightButtonBounds.FixedUnder(rowBounds, 10), EnumButtonStyle.Normal);

            // The composer has to be composed before UpdateFromServer, which returns early while
            // SingleComposer is null. Passing Data pushes the current object back into the
            // widgets.
            SingleComposer.EndChildElements().Compose();

            // Populate widgets from current Data (including dropdown)
            UpdateFromServer(Data);
        }
        /// <summary>
        /// Closing from the title bar goes through the same path as the Close button.
        /// </summary>
        private void OnTitleBarClose() => OnButtonClose();

        private bool OnButtonClose()
        {
            TryClose();
            return true;
        }

        /// <summary>
        /// Only asks the server to respawn; no field values are sent, so unsaved edits are not
        /// applied.
        /// </summary>
        private bool OnButtonRespawn()
        {
            // Ask the server to respawn the encounter
            capi.Network.SendBlockEntityPacket(bePos, 2104, null);
            return true;
        }

        private bool OnButtonSave()
        {
            // Prevents a save while widgets are still being filled with server values.
            if (updating) return true;

            // A missing input gives 0. That happens when the boss section was not built.
            float leashAll = (float)(SingleComposer.GetNumberInput("leashRangeAll")?.GetValue() ?? 0f);
            float oocLeashAll = (float)(SingleComposer.GetNumberInput("oocLeashRangeAll")?.GetValue() ?? 0f);
            string[] bossKeys = Data?.bossKeys;
            float[] leashRanges = null;
            float[] oocLeashRanges = null;
            if (bossKeys != null && bossKeys.Length > 0)
            {
                // Copies the shared value into each boss slot so the arrays match bossKeys in
                // length. For example, 3 bosses and a value of 40 give [40, 40, 40].
                leashRanges = new float[bossKeys.Length];
                oocLeashRanges = new float[bossKeys.Length];
                for (int i = 0; i < bossKeys.Length; i++)
                {
                    leashRanges[i] = leashAll;
                    oocLeashRanges[i] = oocLeashAll;
                }
            }

            // Toggles, tier, active boss and arena flags come from Data as the callbacks left it.
            // The numeric fields come from the inputs, using 5 and 500 when an input is missing.
            // hasTiers, tierDisplayNames and bossNameKeys are not copied and keep their default
            // values in the sent object.
            var data = new AmbientEncounterControlData
            {
                encounterId = Data?.encounterId,
                bossKeys = Data?.bossKeys,
                bossEnabled = Data?.bossEnabled,
                bossLeashRanges = bossKeys != null && bossKeys.Length > 0 ? leashRanges : null,
                bossOutOfCombatLeashRanges = bossKeys != null && bossKeys.Length > 0 ? oocLeashRanges : null,
                yOffset = (SingleComposer.GetNumberInput("yOffset")?.GetValue() ?? 0f),
                activeBossKey = Data?.activeBossKey,
                tier = Data?.tier ?? 1,
                arenaEnabled = Data?.arenaEnabled ?? false,
                arenaKeepInventory = Data?.arenaKeepInventory ?? false,
                arenaPvpDisabled = Data?.arenaPvpDisabled ?? false,
                arenaYOffset = (SingleComposer.GetNumberInput("arenaYOffset")?.GetValue() ?? 0f),
                arenaRespawnRadius = (SingleComposer.GetNumberInput("arenaRespawnRadius")?.GetValue() ?? 5f),
                arenaSpawnDelayMs = (int)(SingleComposer.GetNumberInput("arenaSpawnDelayMs")?.GetValue() ?? 500),
            };

            // The whole settings object is serialized and sent as packet 2101 to the block entity
            // at bePos.
            byte[] packet = SerializerUtil.Serialize(data);
            capi.Network.SendBlockEntityPacket(bePos, 2101, packet);
            return true;
        }

        /// <summary>
        /// Called when the server pushes updated data for this block.
        /// </summary>
        public void UpdateFromServer(AmbientEncounterControlData data)
        {
            // If the dialog has not been composed yet, the incoming data is dropped and Data keeps
            // its old value.
            if (data == null || SingleComposer == null) return;

            // Set before any SetValue call so the callbacks fired by these changes leave Data
            // alone.
            updating = true;
            Data = data;

            try
            {
                (SingleComposer.GetNumberInput("yOffset"))?.SetValue(data.yOffset);

                if (data.bossKeys != null && data.bossKeys.Length > 0)
                {
                    for (int i = 0; i < data.bossKeys.Length; i++)
                    {
                        // Uses the same key pattern as Compose. Indices with no switch, such as
                        // bosses added after the layout was built, return null and are skipped.
                        var sw = SingleComposer.GetSwitch($"bossToggle_{i}");
                        if (sw != null && i < (data.bossEnabled?.Length ?? 0))
                            sw.SetValue(data.bossEnabled[i]);
                    }

                    // Active boss dropdown selection from data.activeBossKey
                    int activeIndex = 0;
                    // Unlike Compose, this stops at the first case-insensitive match; with no
                    // match it uses index 0.
                    for (int i = 0; i < data.bossKeys.Length; i++)
                    {
                        if (string.Equals(data.bossKeys[i], data.activeBossKey, StringComparison.OrdinalIgnoreCase))
                        {
                            activeIndex = i;
                            break;
                        }
                    }

                    string[] dropKeys = data.bossKeys;
                    // activeIndex is 0 when nothing matches, so bossKeys must hold at least one
                    // entry. The guard above skips this block for an empty array, so the arena
                    // fields are still filled.
                    string activeValue = dropKeys[activeIndex];

                    // Tier dropdown mirror from server data (no-op if the tier row was hidden because hasTiers is false).
                    if (data.hasTiers == true)
                    {
                        // A tier of 0 or below is treated as 1 and then clamped to an index from 0
                        // to 2, so tier 7 selects "3".
                        int tierSel = Math.Max(0, Math.Min(2, (data.tier > 0 ? data.tier : 1) - 1));
                        string[] tierCodesMirror = { "1", "2", "3" };
                        SingleComposer.GetDropDown("tierDropdown")?.SetSelectedValue(new[] { tierCodesMirror[tierSel] });
                    }
                    // Selects by value, meaning the boss key, not by index.
                    SingleComposer.GetDropDown("activeBossDropdown")?.SetSelectedValue(new[] { activeValue });

                    // Leash inputs mirror shared leash values from first entry in data
                    float leashAll =
                        (0 < (data.bossLeashRanges?.Length ?? 0)) ? data.bossLeashRanges[0] : 0f;
                    // As in Compose, the first entry stands for all bosses, and a missing or empty
                    // array gives 0.
                    float oocAll =
                        (0 < (data.bossOutOfCombatLeashRanges?.Length ?? 0)) ? data.bossOutOfCombatLeashRanges[0] : 0f;
                    (SingleComposer.GetNumberInput("leashRangeAll"))?.SetValue(leashAll);
                    (SingleComposer.GetNumberInput("oocLeashRangeAll"))?.SetValue(oocAll);
                }

                // Arena fields
                SingleComposer.GetSwitch("arenaEnabled")?.SetValue(data.arenaEnabled);
                // The arena widgets are always built, so they are filled even when the boss
                // section is skipped.
                SingleComposer.GetSwitch("arenaKeepInventory")?.SetValue(data.arenaKeepInventory);
                (SingleComposer.GetNumberInput("arenaYOffset"))?.SetValue(data.arenaYOffset);
                (SingleComposer.GetNumberInput("arenaRespawnRadius"))?.SetValue(data.arenaRespawnRadius);
                (SingleComposer.GetNumberInput("arenaSpawnDelayMs"))?.SetValue(data.arenaSpawnDelayMs);
                SingleComposer.GetSwitch("arenaPvpDisabled")?.SetValue(data.arenaPvpDisabled);
            }
            catch (Exception ex)
            {
                // Any error while filling widgets is logged rather than thrown, and the remaining
                // fields after the failing one are left as they were.
                QuestLog.Warning("system/errors", "[AmbientEncounterControlGui] UpdateFromServer error: {0}", ex);
            }

            // Placed after the try/catch so the flag is cleared even when filling fails; otherwise
            // every callback and Save would stay blocked.
            updating = false;
        }
    }
}
