/*
 * Shows an admin dialog that edits a RegionControlConfigData object for one block position and
 * sends it back as a block-entity packet. Compose builds the whole layout and then fills each
 * control from Data, using defaults when Data is null; it runs when the dialog opens and whenever
 * UpdateValues is called. Edits are copied into Data as they happen through change callbacks.
 * OnSave reads every control again, serializes Data with packet id 5201 and closes. Data has to be
 * assigned from outside before real values appear; while it is null, edits are dropped and Save
 * does nothing but return.
 */
using ArcanumLib.Gui.Controls;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// Config GUI for Region Control Block. Settings for region encounter zone and optional region properties.
    /// </summary>
    public class RegionControlConfigGui : GuiDialog
    {
        /// <summary>
        /// Packet id passed to SendBlockEntityPacket in OnSave together with the serialized Data.
        /// </summary>
        const int PacketSave = 5201;
        readonly BlockPos blockPos;
        /// <summary>
        /// Set from outside the dialog; every callback checks it for null, and Compose shows
        /// defaults until it is set.
        /// </summary>
        public RegionControlConfigData Data;

        /// <summary>
        /// Returning null means no key combination is bound to toggle this dialog.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public static RegionControlConfigGui CurrentDialog { get; set; }

        public RegionControlConfigGui(BlockPos pos, ICoreClientAPI capi) : base(capi) => blockPos = pos;

        /// <summary>
        /// Rebuilds the whole composer so the controls reflect the current contents of Data, for
        /// example after Data is replaced while the dialog is open.
        /// </summary>
        public void UpdateValues() => Compose();

        void Compose()
        {
            double dialogWidth = 360;
            var dialogBounds = ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);
            var bgBounds = ElementBounds.Fixed(0, 0, dialogWidth, 280)
                .WithFixedPadding(GuiStyle.ElementToDialogPadding);
            bgBounds.BothSizing = ElementSizing.FitToChildren;

            double contentWidth = dialogWidth - 2 * GuiStyle.ElementToDialogPadding;
            double inputWidth = 180;
            double switchSize = 80;
            double rowHeight = 30;
            double btnWidth = 160;
            double btnHeight = 32;
            double toggleWidth = 60;
            double gap = 10;

            // curY walks down the rows, and each row adds rowHeight + 2 = 32. Rows therefore start
            // at 6, 38, 70, 102, 134, 166 and 198, and the buttons sit at 198 + 30 + 10 = 238.
            double curY = 6;
            var labelR1 = ElementBounds.Fixed(0, curY, inputWidth, 22);
            // The number input is shifted up 4 so that its 30-high box lines up with the 22-high
            // label beside it.
            var switchR1 = ElementBounds.Fixed(inputWidth, curY - 4, switchSize, rowHeight);
            curY += rowHeight + 2;

            // The switch rows split the content width so that label, 10 gap and 60-wide switch end
            // exactly at contentWidth, which keeps every switch flush with the right edge.
            double groupLabelWidth = contentWidth - toggleWidth - 10;
            var labelR2 = ElementBounds.Fixed(0, curY, groupLabelWidth, 22);
            var switchR2 = ElementBounds.Fixed(groupLabelWidth + 10, curY, toggleWidth, 22);
            curY += rowHeight + 2;

            var labelR3 = ElementBounds.Fixed(0, curY, groupLabelWidth, 22);
            var switchR3 = ElementBounds.Fixed(groupLabelWidth + 10, curY, toggleWidth, 22);
            curY += rowHeight + 2;

            var labelR4 = ElementBounds.Fixed(0, curY, groupLabelWidth, 22);
            var switchR4 = ElementBounds.Fixed(groupLabelWidth + 10, curY, toggleWidth, 22);
            curY += rowHeight + 2;

            var labelR5 = ElementBounds.Fixed(0, curY, groupLabelWidth, 22);
            var switchR5 = ElementBounds.Fixed(groupLabelWidth + 10, curY, toggleWidth, 22);
            curY += rowHeight + 2;

            var labelR6 = ElementBounds.Fixed(0, curY, groupLabelWidth, 22);
            var switchR6 = ElementBounds.Fixed(groupLabelWidth + 10, curY, toggleWidth, 22);
            curY += rowHeight + 2;

            var labelR7 = ElementBounds.Fixed(0, curY, inputWidth, 22);
            var inputR7 = ElementBounds.Fixed(inputWidth, curY - 4, switchSize, rowHeight);
            curY += rowHeight + gap;

            // Save is right-aligned on the same row as Close, which starts at the left edge.
            var btnBar = ElementBounds.Fixed(contentWidth - btnWidth, curY, btnWidth, btnHeight);
            var closeOnlyBar = ElementBounds.Fixed(0, curY, btnWidth, btnHeight);

            // Every bound is added as a child so that FitToChildren can size the background around
            // all rows and buttons.
            bgBounds.WithChildren(labelR1, switchR1, labelR2, switchR2, labelR3, switchR3, labelR4, switchR4,
                labelR5, switchR5, labelR6, switchR6, labelR7, inputR7, btnBar, closeOnlyBar);

            var labelFont = CairoFont.WhiteSmallText().WithColor(new double[] { 0.92, 0.87, 0.80, 1 });
            var inputFont = CairoFont.WhiteSmallText().WithColor(new double[] { 0.92, 0.87, 0.80, 1 });

            string title = Lang.Get("brinevan:region-control-admin-title");
            // The string keys given to each control are the names used afterwards to look it up.
            // They must match the GetNumberInput and GetSwitch calls below and in OnSave, or those
            // lookups return null and the fallbacks apply.
            SingleComposer = capi.Gui
                .CreateCompo("RegionControlConfig", dialogBounds)
                .AddArcanumDialogBackground(bgBounds)
                .AddDialogTitleBar(title, () => TryClose())
                .BeginChildElements(bgBounds)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-zone-radius"), labelFont, labelR1)
                .AddNumberInput(switchR1, OnZoneRadiusChanged, inputFont, "zoneRadius")
                .AddStaticText(Lang.Get("brinevan:encounter-admin-use-land-claim-region"), labelFont, labelR2)
                .AddSwitch(value => { if (Data != null) Data.useLandClaimRegion = value; }, switchR2, "useLandClaimRegion", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-disable-default-mobs"), labelFont, labelR3)
                .AddSwitch(value => { if (Data != null) Data.disableDefaultMobSpawns = value; }, switchR3, "disableDefaultMobSpawns", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-pvp-disabled"), labelFont, labelR4)
                .AddSwitch(value => { if (Data != null) Data.regionPvpDisabled = value; }, switchR4, "regionPvpDisabled", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-no-damage"), labelFont, labelR5)
                .AddSwitch(value => { if (Data != null) Data.regionNoDamage = value; }, switchR5, "regionNoDamage", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-temporal-suppress"), labelFont, labelR6)
                .AddSwitch(value => { if (Data != null) Data.disableTemporalStabilityDrain = value; }, switchR6, "disableTemporalStabilityDrain", 30, 4)
                .AddStaticText(Lang.Get("brinevan:encounter-admin-region-warmth"), labelFont, labelR7)
                .AddNumberInput(inputR7, OnWarmthChanged, inputFont, "regionWarmth")
                .AddArcanumButton(Lang.Get("brinevan:encounter-admin-save"), OnSave, btnBar, ArcanumButtonStyle.Primary, "saveBtn")
                .AddArcanumButton(Lang.Get("brinevan:encounter-admin-close"), () =>
                {
                    TryClose();
                    return true;
                }, closeOnlyBar, ArcanumButtonStyle.Small, "closeBtn")
                .EndChildElements()
                .Compose();

            // Values are filled in after Compose because the controls exist only from then on. The
            // defaults match those in OnSave: radius 40, land-claim region on, warmth 0 and every
            // other switch off. Radius is formatted with "0", so 40.6 shows as "41"; warmth uses
            // "0.#", so 1.5 shows as "1.5" and 3 shows as "3".
            var zoneInput = SingleComposer.GetNumberInput("zoneRadius");
            zoneInput?.SetValue((Data?.zoneRadius ?? 40f).ToString("0"));
            SingleComposer.GetSwitch("useLandClaimRegion")?.SetValue(Data?.useLandClaimRegion ?? true);
            SingleComposer.GetSwitch("disableDefaultMobSpawns")?.SetValue(Data?.disableDefaultMobSpawns ?? false);
            SingleComposer.GetSwitch("regionPvpDisabled")?.SetValue(Data?.regionPvpDisabled ?? false);
            SingleComposer.GetSwitch("regionNoDamage")?.SetValue(Data?.regionNoDamage ?? false);
            SingleComposer.GetSwitch("disableTemporalStabilityDrain")?.SetValue(Data?.disableTemporalStabilityDrain ?? false);
            var warmthInput = SingleComposer.GetNumberInput("regionWarmth");
            warmthInput?.SetValue((Data?.regionWarmth ?? 0f).ToString("0.#"));
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            // Composing after the base call rebuilds the layout on every open, so the latest Data
            // is shown each time.
            Compose();
        }

        void OnZoneRadiusChanged(string value)
        {
            // Text that does not parse, such as an empty field or a lone minus sign, leaves the
            // previous value in place. Parsing uses the current culture.
            if (Data != null && float.TryParse(value, out float v))
                Data.zoneRadius = v;
        }

        void OnWarmthChanged(string value)
        {
            if (Data != null && float.TryParse(value, out float v))
                Data.regionWarmth = v;
        }

        /// <summary>
        /// Reads every control again rather than relying on the callbacks, so Data matches what is
        /// on screen. A missing switch falls back to the same default Compose uses. Every path
        /// returns true so the click counts as handled.
        /// </summary>
        bool OnSave()
        {
            if (Data == null)
                return true;

            var zoneInput = SingleComposer.GetNumberInput("zoneRadius");
            if (zoneInput != null && float.TryParse(zoneInput.GetText(), out float zoneVal))
                Data.zoneRadius = zoneVal;
            Data.useLandClaimRegion = SingleComposer.GetSwitch("useLandClaimRegion")?.On ?? true;
            Data.disableDefaultMobSpawns = SingleComposer.GetSwitch("disableDefaultMobSpawns")?.On ?? false;
            Data.regionPvpDisabled = SingleComposer.GetSwitch("regionPvpDisabled")?.On ?? false;
            Data.regionNoDamage = SingleComposer.GetSwitch("regionNoDamage")?.On ?? false;
            Data.disableTemporalStabilityDrain = SingleComposer.GetSwitch("disableTemporalStabilityDrain")?.On ?? false;
            var warmthInput = SingleComposer.GetNumberInput("regionWarmth");
            if (warmthInput != null && float.TryParse(warmthInput.GetText(), out float warmthVal))
                Data.regionWarmth = warmthVal;

            // The whole Data object is serialized and sent to the block entity at blockPos, and
            // the dialog closes only after the send.
            capi.Network.SendBlockEntityPacket(blockPos, PacketSave, SerializerUtil.Serialize(Data));
            TryClose();
            return true;
        }
    }
}
