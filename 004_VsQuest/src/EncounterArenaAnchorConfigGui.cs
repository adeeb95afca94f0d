/*
 * A client dialog edits an arena anchor's settings, which are held in a protobuf-serializable data
 * class. Opening the dialog builds the form and fills it from Data, and UpdateFromServer can
 * refill it later when new data arrives. Save reads every control into a fresh data object,
 * serializes it and sends it to the block entity at the stored position. Close and the title bar
 * only close the dialog. The updating flag turns Save into a no-op while the controls are being
 * filled.
 */
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VsQuest
{
    /// <summary>
    /// The field initializers are the values the form shows on open until UpdateFromServer supplies
    /// other data.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class EncounterArenaAnchorConfigData
    {
        public float respawnRadius = 5f;
        public int spawnDelayMs = 500;
        public float yOffset = 0f;
        public bool keepInventory = false;
        public bool pvpDisabled = false;
        public string linkedEncounterId;
    }

    public class EncounterArenaAnchorConfigGui : GuiDialogGeneric
    {
        /// <summary>
        /// Compose fills the controls from this object, and UpdateFromServer replaces it. Save
        /// never writes back to it, so reopening shows the last received data rather than the last
        /// saved input.
        /// </summary>
        public EncounterArenaAnchorConfigData Data = new EncounterArenaAnchorConfigData();

        /// <summary>
        /// This is the position of the block entity that receives the save packet.
        /// </summary>
        private readonly BlockPos bePos;
        /// <summary>
        /// This is true only while UpdateFromServer sets control values, so a Save during that
        /// window sends nothing.
        /// </summary>
        private bool updating = false;

        /// <summary>
        /// These keys tie each control added in Compose to its lookup in Save and UpdateFromServer,
        /// so a key must match in all three places.
        /// </summary>
        private const string KeyYOffset = "yOffset";
        private const string KeyKeepInventory = "keepInventory";
        private const string KeyRespawnRadius = "respawnRadius";
        private const string KeySpawnDelayMs = "spawnDelayMs";
        private const string KeyPvpDisabled = "pvpDisabled";
        private const string KeyLinkedEncounterId = "linkedEncounterId";

        public EncounterArenaAnchorConfigGui(BlockPos bePos, ICoreClientAPI capi)
            : base("Encounter arena anchor", capi)
        {
            this.bePos = bePos;
        }

        public override void OnGuiOpened()
        {
            Compose();
        }

        private void Compose()
        {
            // Clearing the old composers lets Compose run on every open without stacking duplicate
            // composers.
            ClearComposers();

            ElementBounds dialogBounds = ArcanumGuiTheme.ArcanumConfigBackgroundBounds();

            // _Bounds acts as a running cursor. Each label goes 10 below the previous control, and
            // each control starts 10 above the label's bottom. Starting at y 30 with height 30,
            // the first label sits at 70 and its input at 90, and the next label sits at 129.
            ElementBounds _Bounds = ElementBounds.Fixed(0, 30, 420, 30);
            ElementBounds textBounds = _Bounds.FlatCopy();

            // The buttons have zero size plus padding and are aligned to opposite edges.
            // FixedUnder later places them 10 below the last control.
            ElementBounds buttonLeftBounds = ElementBounds.FixedSize(0, 0)
                .WithAlignment(EnumDialogArea.LeftFixed).WithFixedPadding(20, 4);

            ElementBounds buttonRightBounds = ElementBounds.FixedSize(0, 0)
                .WithAlignment(EnumDialogArea.RightFixed).WithFixedPadding(20, 4);

            dialogBounds.WithChildren(_Bounds, buttonLeftBounds, buttonRightBounds);

            // The dropdowns store the strings "false" and "true", and Save compares against these
            // exact values.
            SingleComposer = capi.Gui.CreateCompo("brinevan-arenaanchor-config", ArcanumGuiTheme.ArcanumConfigDialogBounds())
                .AddArcanumDialogBackground(dialogBounds, true, true)
                .AddDialogTitleBar(DialogTitle, OnTitleBarClose)
                .BeginChildElements(dialogBounds)

                .AddStaticText("Y offset", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddNumberInput(_Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), KeyYOffset)

                .AddStaticText("Keep inventory", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddDropDown(new string[] { "false", "true" }, new string[] { "No", "Yes" }, 0, delegate { }, _Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(160, 29), KeyKeepInventory)

                .AddStaticText("Respawn radius", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddNumberInput(_Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), KeyRespawnRadius)

                .AddStaticText("Spawn delay (ms)", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddNumberInput(_Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(120, 29), null, CairoFont.WhiteDetailText(), KeySpawnDelayMs)

                .AddStaticText("Linked encounter ID", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddTextInput(_Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(300, 29), null, CairoFont.WhiteDetailText(), KeyLinkedEncounterId)

                .AddStaticText("Disable PvP", CairoFont.WhiteDetailText(), textBounds = _Bounds.BelowCopy(0, 10, 0, 0).WithFixedSize(420, 30))
                .AddDropDown(new string[] { "false", "true" }, new string[] { "No", "Yes" }, 0, delegate { }, _Bounds = textBounds.BelowCopy(0, -10, 0, 0).WithFixedSize(160, 29), KeyPvpDisabled)

                .AddSmallButton("Close", OnButtonClose, buttonLeftBounds.FixedUnder(_Bounds, 10), EnumButtonStyle.Normal)
                .AddSmallButton("Save", OnButtonSave, buttonRightBounds.FixedUnder(_Bounds, 10), EnumButtonStyle.Normal)
                .EndChildElements()
                .Compose();

            // This call must come after Compose, because UpdateFromServer returns early while
            // SingleComposer is null.
            UpdateFromServer(Data);
        }

        private void OnTitleBarClose()
        {
            OnButtonClose();
        }

        private bool OnButtonClose()
        {
            TryClose();
            return true;
        }

        private bool OnButtonSave()
        {
            if (updating) return true;

            // This builds a new object, so Data keeps its previous contents.
            var cfg = new EncounterArenaAnchorConfigData
            {
                yOffset = SingleComposer.GetNumberInput(KeyYOffset).GetValue(),
                keepInventory = SingleComposer.GetDropDown(KeyKeepInventory).SelectedValue == "true",
                respawnRadius = SingleComposer.GetNumberInput(KeyRespawnRadius).GetValue(),
                spawnDelayMs = (int)SingleComposer.GetNumberInput(KeySpawnDelayMs).GetValue(),
                linkedEncounterId = SingleComposer.GetTextInput(KeyLinkedEncounterId).GetText(),
                pvpDisabled = SingleComposer.GetDropDown(KeyPvpDisabled).SelectedValue == "true"
            };

            // The bytes go out under id 3001 to the block entity at bePos, and the dialog stays
            // open after saving.
            capi.Network.SendBlockEntityPacket(bePos, 3001, SerializerUtil.Serialize(cfg));
            return true;
        }

        public void UpdateFromServer(EncounterArenaAnchorConfigData data)
        {
            // If this is called before the dialog is composed, the data is dropped without being
            // stored in Data.
            if (data == null || SingleComposer == null) return;

            updating = true;
            Data = data;
            SingleComposer.GetNumberInput(KeyYOffset).SetValue(data.yOffset);
            SingleComposer.GetDropDown(KeyKeepInventory).SetSelectedValue(data.keepInventory ? "true" : "false");
            SingleComposer.GetNumberInput(KeyRespawnRadius).SetValue(data.respawnRadius);
            SingleComposer.GetNumberInput(KeySpawnDelayMs).SetValue(data.spawnDelayMs);
            // A null id shows as empty text, so a later Save sends an empty string instead of
            // null.
            SingleComposer.GetTextInput(KeyLinkedEncounterId).SetValue(data.linkedEncounterId ?? "");
            SingleComposer.GetDropDown(KeyPvpDisabled).SetSelectedValue(data.pvpDisabled ? "true" : "false");
            updating = false;
        }
    }
}
