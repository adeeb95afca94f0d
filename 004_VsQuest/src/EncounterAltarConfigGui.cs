/*
 * Builds a client dialog for editing one encounter altar block's settings. It is laid out as a
 * two-column grid of labelled text, number and switch fields, with Close, Reset cooldown and Save
 * buttons below. UpdateFromServer stores a config object in Data and rebuilds the dialog, and
 * OnGuiOpened rebuilds it as well; each rebuild fills the fields from Data, or from fixed defaults
 * when Data is null. Most fields write edits straight into Data as they change, but the four arena
 * number fields have no change handler and are only read on Save. Save copies every field into
 * Data again, serializes it, sends it to the block entity at the stored position and closes the
 * dialog, while Reset cooldown sends a packet with no payload and leaves the dialog open.
 */
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Holds only the target block position and the shared Data object. The controls are recreated
    /// by each Compose call, so any value that must survive a rebuild has to be in Data first.
    /// </summary>
    public class EncounterAltarConfigGui : GuiDialog
    {
        /// <summary>
        /// Null registers no key combination, so no hotkey toggles this dialog and it has to be
        /// opened from code.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        /// <summary>
        /// Packet IDs passed to SendBlockEntityPacket. The receiving block entity tells a save from
        /// a cooldown reset only by this number, so both sides must use the same values.
        /// </summary>
        private const int PacketSave = 5101;
        private const int PacketResetCooldown = 5102;

        /// <summary>
        /// Position of the altar block. Every packet is addressed to the block entity here, and it
        /// stays fixed for the dialog's life.
        /// </summary>
        private readonly BlockPos blockPos;
        /// <summary>
        /// Working copy that the handlers and switch lambdas edit in place, and that OnSave
        /// serializes whole. It is null until UpdateFromServer assigns it; while null, edits are
        /// dropped and Compose shows defaults.
        /// </summary>
        public EncounterAltarConfigData Data;

        public EncounterAltarConfigGui(BlockPos pos, ICoreClientAPI capi) : base(capi)
        {
            blockPos = pos;
        }

        /// <summary>
        /// Replaces Data by reference and rebuilds every control. Unsaved text in the four arena
        /// fields is lost, since those fields are not mirrored into Data before Save.
        /// </summary>
        public void UpdateFromServer(EncounterAltarConfigData data)
        {
            Data = data;
            Compose();
        }

        /// <summary>
        /// Rebuilds the dialog from scratch: it computes fixed bounds row by row, adds every
        /// control under a string key, composes, then pushes values from Data into the controls by
        /// those keys. The same keys are looked up again in OnSave, so renaming one means changing
        /// the Add call, the SetValue line and the OnSave lookup together.
        /// </summary>
        private void Compose()
        {
            double dialogW = 680;
            ElementBounds dialog = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bg = ElementBounds.Fixed(0, 0, dialogW, 340)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);

            // Fit-to-children sizing lets the background grow to cover all child rows down to the
            // buttons, so the 340 height above is only a starting size.
            bg.BothSizing = ElementSizing.FitToChildren;

            CairoFont label = CairoFont.WhiteSmallText().WithColor(new double[] { 0.92, 0.87, 0.8, 1 });
            CairoFont input = CairoFont.WhiteSmallText().WithColor(new double[] { 0.92, 0.87, 0.8, 1 });

            // Worked example: a padding of 20 gives innerW 640, colW 315, col2X 325, inputW 165
            // and switchLabelW 245.
            double innerW = dialogW - 2 * GuiStyle.ElementToDialogPadding;
            // Two equal columns with a 10 unit gap between them; col2X starts right after the
            // first column plus that gap.
            double colW = (innerW - 10) / 2;
            double col1X = 0;
            double col2X = colW + 10;
            double labelW = 140;
            // Leaves room for the 140 wide label and a 10 gap, so each input ends at its column's
            // right edge.
            double inputW = colW - labelW - 10;
            double rowH = 30;
            double rowGap = 10;
            // lineY is the running top of the current row. Each row adds rowH + rowGap = 40, and
            // an extra 6 marks a group break. Traced through: rows start at 6, 46, 86, 126, 166,
            // 212, 252 and 292, the arena title sits at 378, arena rows at 410, 450 and 490, and
            // the buttons at 530.
            double lineY = 6;
            double switchW = 60;
            // Puts a 60 wide switch flush against the column's right edge, with the label filling
            // the rest minus a 10 gap.
            double switchLabelW = colW - switchW - 10;
            // Currently equal to switchW and switchLabelW, but only the arena switch rows read
            // these, so changing one pair moves only its own rows.
            double arenaSwitchW = 60;
            double arenaSwitchLabelW = colW - arenaSwitchW - 10;

            ElementBounds encounterIdLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            // Inputs start 4 above the label's top and are 30 high, so a 22 high label and its
            // input share a centre line at lineY + 11. This input alone spans both columns, from
            // labelW to 10 short of the inner width.
            ElementBounds encounterIdInput = ElementBounds.Fixed(labelW, lineY - 4, innerW - labelW - 10, rowH);

            lineY += rowH + rowGap;

            ElementBounds hologramRangeLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            ElementBounds hologramRangeInput = ElementBounds.Fixed(labelW, lineY - 4, inputW, rowH);
            ElementBounds cooldownLabel = ElementBounds.Fixed(col2X, lineY, labelW, 22);
            ElementBounds cooldownInput = ElementBounds.Fixed(col2X + labelW, lineY - 4, inputW, rowH);

            lineY += rowH + rowGap;

            ElementBounds hologramVisibleLabel = ElementBounds.Fixed(col1X, lineY, switchLabelW, 22);
            // The switch x is the label width plus a 10 gap, so it ends exactly at colW. The
            // second column repeats this offset from col2X.
            ElementBounds hologramVisibleSwitch = ElementBounds.Fixed(switchLabelW + 10, lineY, switchW, 22);
            ElementBounds visibleThroughSwitchLabel = ElementBounds.Fixed(col2X, lineY, switchLabelW, 22);
            ElementBounds visibleThroughSwitch = ElementBounds.Fixed(col2X + switchLabelW + 10, lineY, switchW, 22);

            lineY += rowH + rowGap;

            ElementBounds activationRangeLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            ElementBounds activationRangeInput = ElementBounds.Fixed(labelW, lineY - 4, inputW, rowH);
            ElementBounds zoneRadiusLabel = ElementBounds.Fixed(col2X, lineY, labelW, 22);
            ElementBounds zoneRadiusInput = ElementBounds.Fixed(col2X + labelW, lineY - 4, inputW, rowH);

            lineY += rowH + rowGap;

            ElementBounds maxPlayersLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            // Max players fills only the first column, and the right half of this row stays empty.
            ElementBounds maxPlayersInput = ElementBounds.Fixed(labelW, lineY - 4, inputW, rowH);

            // The extra 6 adds a visual break between the numeric settings and the region
            // switches.
            lineY += rowH + rowGap + 6;

            ElementBounds landClaimLabel = ElementBounds.Fixed(col1X, lineY, switchLabelW, 22);
            ElementBounds landClaimSwitch = ElementBounds.Fixed(switchLabelW + 10, lineY, switchW, 22);
            ElementBounds disableMobSpawnsLabel = ElementBounds.Fixed(col2X, lineY, switchLabelW, 22);
            ElementBounds disableMobSpawnsSwitch = ElementBounds.Fixed(col2X + switchLabelW + 10, lineY, switchW, 22);

            lineY += rowH + rowGap;

            ElementBounds regionPvpLabel = ElementBounds.Fixed(col1X, lineY, switchLabelW, 22);
            ElementBounds regionPvpSwitch = ElementBounds.Fixed(switchLabelW + 10, lineY, switchW, 22);
            ElementBounds regionNoDamageLabel = ElementBounds.Fixed(col2X, lineY, switchLabelW, 22);
            ElementBounds regionNoDamageSwitch = ElementBounds.Fixed(col2X + switchLabelW + 10, lineY, switchW, 22);

            lineY += rowH + rowGap;

            ElementBounds temporalSuppressLabel = ElementBounds.Fixed(col1X, lineY, switchLabelW, 22);
            ElementBounds temporalSuppressSwitch = ElementBounds.Fixed(switchLabelW + 10, lineY, switchW, 22);

            // Together with the next line this leaves one empty row plus a 6 unit break, so the
            // arena title lands at 378 in the trace above.
            lineY += rowH + rowGap;
            lineY += rowH + rowGap + 6;

            ElementBounds arenaTitleLabel = ElementBounds.Fixed(0, lineY, innerW, 22);

            // The title row is only 22 high, so it advances by its own height plus the gap instead
            // of rowH.
            lineY += 22 + rowGap;

            ElementBounds arenaEnabledLabel = ElementBounds.Fixed(col1X, lineY, arenaSwitchLabelW, 22);
            ElementBounds arenaEnabledSwitch = ElementBounds.Fixed(arenaSwitchLabelW + 10, lineY, arenaSwitchW, 22);
            ElementBounds arenaKeepInventoryLabel = ElementBounds.Fixed(col2X, lineY, arenaSwitchLabelW, 22);
            ElementBounds arenaKeepInventorySwitch = ElementBounds.Fixed(col2X + arenaSwitchLabelW + 10, lineY, arenaSwitchW, 22);

            lineY += rowH + rowGap;

            ElementBounds arenaYOffsetLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            ElementBounds arenaYOffsetInput = ElementBounds.Fixed(labelW, lineY - 4, inputW, rowH);
            ElementBounds arenaRespawnRadiusLabel = ElementBounds.Fixed(col2X, lineY, labelW, 22);
            ElementBounds arenaRespawnRadiusInput = ElementBounds.Fixed(col2X + labelW, lineY - 4, inputW, rowH);

            lineY += rowH + rowGap;

            ElementBounds arenaSpawnDelayLabel = ElementBounds.Fixed(col1X, lineY, labelW, 22);
            ElementBounds arenaSpawnDelayInput = ElementBounds.Fixed(labelW, lineY - 4, inputW, rowH);
            ElementBounds arenaRadiusLabel = ElementBounds.Fixed(col2X, lineY, labelW, 22);
            ElementBounds arenaRadiusInput = ElementBounds.Fixed(col2X + labelW, lineY - 4, inputW, rowH);

            lineY += rowH + rowGap;

            ElementBounds closeBounds = ElementBounds.Fixed(0, lineY, 160, 32);
            // Close sits at the left edge, Reset is centred at (innerW - 160) / 2 (240 when innerW
            // is 640), and Save is flush right.
            ElementBounds resetBounds = ElementBounds.Fixed((innerW - 160) / 2, lineY, 160, 32);
            ElementBounds saveBounds = ElementBounds.Fixed(innerW - 160, lineY, 160, 32);

            // Registers every bounds as a child of bg so the fit-to-children sizing measures all
            // rows, including the buttons.
            bg.WithChildren(
                encounterIdLabel, encounterIdInput,
                hologramRangeLabel, hologramRangeInput,
                hologramVisibleLabel, hologramVisibleSwitch,
                visibleThroughSwitchLabel, visibleThroughSwitch,
                cooldownLabel, cooldownInput,
                activationRangeLabel, activationRangeInput,
                zoneRadiusLabel, zoneRadiusInput,
                maxPlayersLabel, maxPlayersInput,
                landClaimLabel, landClaimSwitch,
                disableMobSpawnsLabel, disableMobSpawnsSwitch,
                regionPvpLabel, regionPvpSwitch,
                regionNoDamageLabel, regionNoDamageSwitch,
                temporalSuppressLabel, temporalSuppressSwitch,
                arenaTitleLabel,
                arenaEnabledLabel, arenaEnabledSwitch,
                arenaKeepInventoryLabel, arenaKeepInventorySwitch,
                arenaYOffsetLabel, arenaYOffsetInput,
                arenaRespawnRadiusLabel, arenaRespawnRadiusInput,
                arenaSpawnDelayLabel, arenaSpawnDelayInput,
                arenaRadiusLabel, arenaRadiusInput,
                saveBounds, closeBounds, resetBounds);

            string title = Lang.Get("brinevan:encounter-admin-title");

            // Switches write into Data through lambdas that check for null first, and number
            // inputs go through the named handlers. The four arena inputs pass a null handler, so
            // nothing from them reaches Data until OnSave reads them.
            SingleComposer = capi.Gui.CreateCompo("EncounterAltarConfig", dialog)
                .AddArcanumDialogBackground(bg, withBorder: true, showTexture: true)
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(bg)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-encounter-id"), label, encounterIdLabel)
                .AddTextInput(encounterIdInput, OnEncounterIdChanged, input, "encounterId")

                .AddStaticText(Lang.Get("brinevan:encounter-admin-hologram-range"), label, hologramRangeLabel)
                .AddNumberInput(hologramRangeInput, OnHologramRangeChanged, input, "hologramRange")
                .AddStaticText(Lang.Get("brinevan:encounter-admin-hologram-visible"), label, hologramVisibleLabel)
                .AddSwitch(value => { if (Data != null) Data.hologramVisible = value; }, hologramVisibleSwitch, "hologramVisible", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-hologram-visible-through-walls"), label, visibleThroughSwitchLabel)
                .AddSwitch(value => { if (Data != null) Data.hologramVisibleThroughWalls = value; }, visibleThroughSwitch, "hologramVisibleThroughWalls", 30, 4)

                .AddStaticText(Lang.Get("brinevan:encounter-admin-cooldown"), label, cooldownLabel)
                .AddNumberInput(cooldownInput, OnCooldownChanged, input, "cooldown")

                .AddStaticText(Lang.Get("brinevan:encounter-admin-activation-range"), label, activationRangeLabel)
                .AddNumberInput(activationRangeInput, OnActivationRangeChanged, input, "activationRange")

                .AddStaticText(Lang.Get("brinevan:encounter-admin-zone-radius"), label, zoneRadiusLabel)
                .AddNumberInput(zoneRadiusInput, OnZoneRadiusChanged, input, "zoneRadius")

                .AddStaticText(Lang.Get("brinevan:encounter-admin-max-players"), label, maxPlayersLabel)
                .AddNumberInput(maxPlayersInput, OnMaxPlayersChanged, input, "maxPlayers")

                .AddStaticText(Lang.Get("brinevan:encounter-admin-use-land-claim-region"), label, landClaimLabel)
                .AddSwitch(value => { if (Data != null) Data.useLandClaimRegion = value; }, landClaimSwitch, "useLandClaimRegion", 30, 4)

                .AddStaticText(Lang.Get("brinevan:encounter-admin-disable-default-mobs"), label, disableMobSpawnsLabel)
                .AddSwitch(value => { if (Data != null) Data.disableDefaultMobSpawns = value; }, disableMobSpawnsSwitch, "disableDefaultMobSpawns", 30, 4)

                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-pvp-disabled"), label, regionPvpLabel)
                .AddSwitch(value => { if (Data != null) Data.regionPvpDisabled = value; }, regionPvpSwitch, "regionPvpDisabled", 30, 4)

                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-no-damage"), label, regionNoDamageLabel)
                .AddSwitch(value => { if (Data != null) Data.regionNoDamage = value; }, regionNoDamageSwitch, "regionNoDamage", 30, 4)

                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-temporal-suppress"), label, temporalSuppressLabel)
                .AddSwitch(value => { if (Data != null) Data.disableTemporalStabilityDrain = value; }, temporalSuppressSwitch, "disableTemporalStabilityDrain", 30, 4)

                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-title"), CairoFont.WhiteDetailText().WithColor(new double[] { 0.92, 0.87, 0.8, 1 }), arenaTitleLabel)
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-enabled"), label, arenaEnabledLabel)
                .AddSwitch(value => { if (Data != null) Data.arenaEnabled = value; }, arenaEnabledSwitch, "arenaEnabled", 30, 4)
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-keep-inventory"), label, arenaKeepInventoryLabel)
                .AddSwitch(value => { if (Data != null) Data.arenaKeepInventory = value; }, arenaKeepInventorySwitch, "arenaKeepInventory", 30, 4)

                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-field-y-offset"), label, arenaYOffsetLabel)
                .AddNumberInput(arenaYOffsetInput, null, input, "arenaYOffset")

                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-respawn-radius"), label, arenaRespawnRadiusLabel)
                .AddNumberInput(arenaRespawnRadiusInput, null, input, "arenaRespawnRadius")

                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-spawn-delay"), label, arenaSpawnDelayLabel)
                .AddNumberInput(arenaSpawnDelayInput, null, input, "arenaSpawnDelayMs")
                .AddStaticText(LocalizationUtils.GetSafe("brinevan:ambient-gui-arena-radius"), label, arenaRadiusLabel)
                .AddNumberInput(arenaRadiusInput, null, input, "arenaRadius")

                .AddArcanumButton(Lang.Get("brinevan:encounter-admin-save"), OnSave, saveBounds,
                    ArcanumButtonStyle.Primary, "saveBtn")
                .AddArcanumButton(Lang.Get("brinevan:encounter-admin-close"), () => { TryClose(); return true; },
                    closeBounds, ArcanumButtonStyle.Default, "closeBtn")
                .AddArcanumButton(Lang.Get("brinevan:encounter-admin-reset-cooldown"), OnResetCooldown,
                    resetBounds, ArcanumButtonStyle.Danger, "resetCooldownBtn")
                .EndChildElements()
                .Compose();

            // Set initial values from server data
            SingleComposer.GetTextInput("encounterId")?.SetValue(Data?.encounterId ?? "");
            (SingleComposer.GetNumberInput("hologramRange"))?.SetValue((Data?.hologramRange ?? 48).ToString());
            // The ?? values are what the controls show when Data is null; otherwise the value from
            // Data is used.
            SingleComposer.GetSwitch("hologramVisible")?.SetValue(Data?.hologramVisible ?? true);
            SingleComposer.GetSwitch("hologramVisibleThroughWalls")?.SetValue(Data?.hologramVisibleThroughWalls ?? true);
            (SingleComposer.GetNumberInput("cooldown"))?.SetValue((Data?.cooldownMinutes ?? 10).ToString());
            (SingleComposer.GetNumberInput("activationRange"))?.SetValue((Data?.activationRange ?? 8f).ToString("0"));
            (SingleComposer.GetNumberInput("zoneRadius"))?.SetValue((Data?.zoneRadius ?? 40f).ToString("0"));
            (SingleComposer.GetNumberInput("maxPlayers"))?.SetValue((Data?.maxConcurrentPlayers ?? 4).ToString());
            // OnSave falls back to these same switch defaults when a lookup returns null, so the
            // two lists must be kept in step.
            SingleComposer.GetSwitch("useLandClaimRegion")?.SetValue(Data?.useLandClaimRegion ?? true);
            SingleComposer.GetSwitch("disableDefaultMobSpawns")?.SetValue(Data?.disableDefaultMobSpawns ?? false);
            SingleComposer.GetSwitch("regionPvpDisabled")?.SetValue(Data?.regionPvpDisabled ?? false);
            SingleComposer.GetSwitch("regionNoDamage")?.SetValue(Data?.regionNoDamage ?? false);
            SingleComposer.GetSwitch("disableTemporalStabilityDrain")?.SetValue(Data?.disableTemporalStabilityDrain ?? false);
            SingleComposer.GetSwitch("arenaEnabled")?.SetValue(Data?.arenaEnabled ?? false);
            SingleComposer.GetSwitch("arenaKeepInventory")?.SetValue(Data?.arenaKeepInventory ?? true);
            (SingleComposer.GetNumberInput("arenaYOffset"))?.SetValue((Data?.arenaYOffset ?? 0f).ToString());
            (SingleComposer.GetNumberInput("arenaRespawnRadius"))?.SetValue((Data?.arenaRespawnRadius ?? 5f).ToString());
            (SingleComposer.GetNumberInput("arenaRadius"))?.SetValue((Data?.arenaRadius ?? -1f).ToString());
            (SingleComposer.GetNumberInput("arenaSpawnDelayMs"))?.SetValue((Data?.arenaSpawnDelayMs ?? 500).ToString());
        }

        /// <summary>
        /// Rebuilds on every open so the controls show whatever Data holds at that moment, after
        /// base.OnGuiOpened has run.
        /// </summary>
        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            Compose();
        }

        private void OnEncounterIdChanged(string value)
        {
            // Stores each change as typed, including an empty string; no parsing is done, so no
            // value is rejected here.
            if (Data != null) Data.encounterId = value;
        }

        private void OnHologramRangeChanged(string value)
        {
            // int.TryParse uses the current culture and rejects decimals or blank text, so "48.5"
            // or "" keeps the previous hologramRange. While Data is null the edit is dropped.
            if (Data != null && int.TryParse(value, out int v)) Data.hologramRange = v;
        }

        private void OnCooldownChanged(string value)
        {
            // Same rule as the other int fields: any parsable int is stored, including 0 or a
            // negative value.
            if (Data != null && int.TryParse(value, out int v)) Data.cooldownMinutes = v;
        }

        private void OnActivationRangeChanged(string value)
        {
            // Float parsing accepts decimals in the current culture's format. A partly typed value
            // such as "-" fails, and the last good value stays in Data.
            if (Data != null && float.TryParse(value, out float f)) Data.activationRange = f;
        }

        private void OnZoneRadiusChanged(string value)
        {
            if (Data != null && float.TryParse(value, out float f)) Data.zoneRadius = f;
        }

        private void OnMaxPlayersChanged(string value)
        {
            // Any parsable int is stored as typed, including 0 or a negative number.
            if (Data != null && int.TryParse(value, out int v)) Data.maxConcurrentPlayers = v;
        }

        /// <summary>
        /// Reads every control again instead of relying on the change handlers, since the arena
        /// inputs have none. Returning true marks the click as handled.
        /// </summary>
        private bool OnSave()
        {
            // Without Data there is nothing to serialize, so the click sends no packet and leaves
            // the dialog open.
            if (Data == null) return true;

            var textInput = SingleComposer.GetTextInput("encounterId");
            if (textInput != null) Data.encounterId = textInput.GetText();

            var numInput = SingleComposer.GetNumberInput("hologramRange");
            // Text that fails to parse keeps the value already in Data, whether it came from a
            // handler or from UpdateFromServer.
            if (numInput != null && int.TryParse(numInput.GetText(), out int v)) Data.hologramRange = v;

            // A missing switch falls back to the same default Compose shows for a null Data.
            Data.hologramVisible = SingleComposer.GetSwitch("hologramVisible")?.On ?? true;
            Data.hologramVisibleThroughWalls = SingleComposer.GetSwitch("hologramVisibleThroughWalls")?.On ?? true;

            var cooldownInput = SingleComposer.GetNumberInput("cooldown");
            if (cooldownInput != null && int.TryParse(cooldownInput.GetText(), out int cv)) Data.cooldownMinutes = cv;

            // Compose displays this value with format "0", so 8.6 shows as 9. Saving without
            // editing the field parses "9" back and stores 9; zoneRadius behaves the same way.
            var activationInput = SingleComposer.GetNumberInput("activationRange");
            if (activationInput != null && float.TryParse(activationInput.GetText(), out float a)) Data.activationRange = a;

            var zoneInput = SingleComposer.GetNumberInput("zoneRadius");
            if (zoneInput != null && float.TryParse(zoneInput.GetText(), out float z)) Data.zoneRadius = z;

            var pInput = SingleComposer.GetNumberInput("maxPlayers");
            if (pInput != null && int.TryParse(pInput.GetText(), out int p)) Data.maxConcurrentPlayers = p;

            Data.useLandClaimRegion = SingleComposer.GetSwitch("useLandClaimRegion")?.On ?? true;
            Data.disableDefaultMobSpawns = SingleComposer.GetSwitch("disableDefaultMobSpawns")?.On ?? false;
            Data.regionPvpDisabled = SingleComposer.GetSwitch("regionPvpDisabled")?.On ?? false;
            Data.regionNoDamage = SingleComposer.GetSwitch("regionNoDamage")?.On ?? false;
            Data.disableTemporalStabilityDrain = SingleComposer.GetSwitch("disableTemporalStabilityDrain")?.On ?? false;
            Data.arenaEnabled = SingleComposer.GetSwitch("arenaEnabled")?.On ?? false;
            Data.arenaKeepInventory = SingleComposer.GetSwitch("arenaKeepInventory")?.On ?? true;
            var arenaYOffsetInput = SingleComposer.GetNumberInput("arenaYOffset");
            // The arena values reach Data only here. If parsing fails, the value Data already held
            // is kept.
            if (arenaYOffsetInput != null && float.TryParse(arenaYOffsetInput.GetText(), out float arenaYOffset)) Data.arenaYOffset = arenaYOffset;
            var arenaRespawnRadiusInput = SingleComposer.GetNumberInput("arenaRespawnRadius");
            if (arenaRespawnRadiusInput != null && float.TryParse(arenaRespawnRadiusInput.GetText(), out float arenaRespawnRadius)) Data.arenaRespawnRadius = arenaRespawnRadius;
            var arenaRadiusInput = SingleComposer.GetNumberInput("arenaRadius");
            if (arenaRadiusInput != null && float.TryParse(arenaRadiusInput.GetText(), out float arenaRadius)) Data.arenaRadius = arenaRadius;
            var arenaSpawnDelayInput = SingleComposer.GetNumberInput("arenaSpawnDelayMs");
            if (arenaSpawnDelayInput != null && int.TryParse(arenaSpawnDelayInput.GetText(), out int arenaSpawnDelayMs)) Data.arenaSpawnDelayMs = arenaSpawnDelayMs;

            // Serialization runs after every field has been copied, so the packet carries the
            // fully edited Data, identified by PacketSave.
            capi.Network.SendBlockEntityPacket(blockPos, PacketSave,
                SerializerUtil.Serialize(Data));
            // Closes only after sending; a field that failed to parse does not stop the save.
            TryClose();
            return true;
        }

        private bool OnResetCooldown()
        {
            // Sends no payload and neither closes the dialog nor touches Data, so pending edits
            // stay until Save or Close. The block entity recognises the request by
            // PacketResetCooldown alone.
            capi.Network.SendBlockEntityPacket(blockPos, PacketResetCooldown, null);
            return true;
        }

    }
}
