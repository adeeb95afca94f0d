/*
 * Runs the client side of a six-slot disenchant dialog, where the player places items and asks the
 * server to convert them into a shop currency. The constructor takes the inventory the server
 * created, or builds a local one, then composes the layout once. The disenchant button locks the
 * inventory and sends a request. The network client calls ShowSuccess or ShowFailure on the
 * instance held in the static ActiveGui. Two flags, in-progress and applied, control whether
 * closing is refused, whether the server is told to return items, and whether the close button
 * does anything. OnGuiClosed resets every flag and clears ActiveGui.
 */
using System;
using System.Collections.Generic;
using Cairo;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using CairoContext = Cairo.Context;
using CairoImageSurface = Cairo.ImageSurface;
using VsElementStdBounds = Vintagestory.API.Client.ElementStdBounds;

namespace VsQuest.Systems.Disenchant
{
    public class DisenchantGui : GuiDialog
    {
        private const string NetworkChannel = "brinevan:disenchant";
        private InventoryGeneric disenchantInv;
        private readonly Dictionary<string, string> _locCache = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _currencyNameKey;
        private string _currencyColor;
        private int _currencyAmount;
        private bool _disenchantApplied;
        private bool _disenchantInProgress;
        private bool _suppressServerCloseOnGuiClosed;
        /// <summary>
        /// Set by the constructor and cleared in OnGuiClosed, so it holds the most recently built
        /// dialog; the network client sends result packets here.
        /// </summary>
        internal static DisenchantGui ActiveGui;

        public override string ToggleKeyCombinationCode => null;

        public DisenchantGui(ICoreClientAPI capi, InventoryGeneric serverInv, string inventoryId, string currencyNameKey, string currencyColor, int currencyAmount)
            : base(capi)
        {
            ActiveGui = this;
            if (serverInv != null)
            {
                disenchantInv = serverInv;
            }
            else
            {
                // The fallback id uses the same "disenchant-" + player UID scheme the server uses,
                // so both sides agree on the inventory id.
                string invId = inventoryId ?? "disenchant-" + capi.World.Player.PlayerUID;
                disenchantInv = new InventoryGeneric(6, invId, capi, (id, inv) => new DisenchantSlot(inv));
            }

            _currencyNameKey = currencyNameKey ?? "";
            _currencyColor = currencyColor ?? "#A78BFA";
            _currencyAmount = currencyAmount;
            ComposeDialog();
        }

        public DisenchantGui(ICoreClientAPI capi)
            : this(capi, null, null, null, null, 0)
        {
        }

        internal string InventoryId => disenchantInv?.InventoryID;

        internal static bool IsInteractionLocked(string inventoryId)
        {
            return DisenchantSlot.IsLocked(inventoryId);
        }

        /// <summary>
        /// Used when a new open replaces this dialog. The suppress flag makes OnGuiClosed skip both
        /// the close message and the local inventory close. Server inventory ids are built from the
        /// player UID, so the replacement has the same id, and acting on that id here would affect
        /// the new inventory. Clearing in-progress first is required because TryClose refuses to
        /// close while a request is pending.
        /// </summary>
        internal void CloseSupersededByOpen(string replacementInventoryId)
        {
            _suppressServerCloseOnGuiClosed = true;
            _disenchantInProgress = false;
            _disenchantApplied = false;
            TryClose();
        }

        public void ComposeDialog()
        {
            // Worked layout: width 258 + 96 = 354; row2Y = 104 + 94 = 198; buttonY = 198 + 118 =
            // 316; height = 316 + 92 = 408.
            double slotSize = 258;
            double dialogWidth = slotSize + 96;
            double row1Y = 104;
            double row2Y = row1Y + 70 + 24;
            double buttonY = row2Y + 70 + 48;
            double dialogHeight = buttonY + 44 + 48;

            ElementBounds dialogBounds = VsElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.CenterMiddle);

            ElementBounds bgBounds = ElementBounds.Fixed(0, 0, dialogWidth, dialogHeight)
                .WithParent(dialogBounds);

            ElementBounds[] slotBounds = new ElementBounds[6];
            for (int i = 0; i < 6; i++)
            {
                int col = i % 3;
                int row = i / 3;

                // The columns start at x = 48, 142 and 236, and each slot is 70 wide, so the last
                // slot ends at 306 and leaves a 48-wide margin on both sides of the 354 width.
                double x = 48 + col * 94;
                double y = row == 0 ? row1Y : row2Y;

                slotBounds[i] = ElementBounds.Fixed(x, y, 70, 70)
                    .WithParent(bgBounds);
            }

            double buttonWidth = 200;
            // Centers the button: (354 - 200) / 2 = 77.
            double buttonX = (dialogWidth - buttonWidth) / 2;

            ElementBounds buttonBounds = ElementBounds.Fixed(buttonX, buttonY, buttonWidth, 44)
                .WithParent(bgBounds);

            ElementBounds headerBounds = ElementBounds.Fixed(0, 44, dialogWidth, 60)
                .WithParent(bgBounds);

            GuiComposer composer = capi.Gui.CreateCompo("DisenchantGui", dialogBounds);
            composer = ArcanumDialogComposerHelpers.AddArcanumDialogBackground(composer, bgBounds, false, true);

            var dialogTitle = composer.AddDialogTitleBar(L("brinevan:disenchant-title"), OnCloseClicked);
            composer = dialogTitle.BeginChildElements(bgBounds);

            // The header reads _currencyAmount and the currency fields, which only the constructor
            // sets, so the displayed balance is the one the dialog was opened with.
            composer = composer.AddStaticCustomDraw(headerBounds, DrawHeader);
            composer = composer.AddArcanumButton(
                L("brinevan:disenchant-button"),
                OnDisenchantClicked,
                buttonBounds,
                ArcanumButtonStyle.Primary,
                "disenchantBtn"
            );

            for (int i = 0; i < 6; i++)
            {
                composer.AddItemSlot(disenchantInv, disenchantInv[i], slotBounds[i], $"disenchantSlot{i}");
            }

            composer.EndChildElements().Compose(true);
            base.SingleComposer = composer;
        }

        private void DrawHeader(CairoContext ctx, CairoImageSurface surface, ElementBounds b)
        {
            string currencyName = LocalizationUtils.GetSafe(_currencyNameKey);
            string youHave = L("brinevan:disenchant-youhave", _currencyAmount, currencyName);
            string description = L("brinevan:disenchant-description");

            RGBA currencyColor = !string.IsNullOrWhiteSpace(_currencyColor)
                ? HexToColor(_currencyColor)
                : ArcanumGuiTheme.TextPrimary;
            currencyColor.Apply(ctx);

            ctx.SelectFontFace("sans-serif", FontSlant.Normal, FontWeight.Bold);
            ctx.SetFontSize(GuiElement.scaled(14));

            var extents = ctx.TextExtents(youHave);
            // Centers the text: half the leftover width, minus the glyph's X bearing so that the
            // inked text, not its origin, sits in the middle.
            double x = (b.OuterWidth - extents.Width) / 2 - extents.XBearing;
            ctx.MoveTo(x, GuiElement.scaled(20));
            ctx.ShowText(youHave);

            ArcanumGuiTheme.TextSecondary.Apply(ctx);
            ctx.SetFontSize(GuiElement.scaled(12));
            extents = ctx.TextExtents(description);
            x = (b.OuterWidth - extents.Width) / 2 - extents.XBearing;
            ctx.MoveTo(x, GuiElement.scaled(40));
            ctx.ShowText(description);
        }

        /// <summary>
        /// Accepts only six hex digits, with or without a leading '#'. For example, "#FF8000" gives
        /// r = 255/255 = 1.0, g = 128/255 ≈ 0.502 and b = 0. Three-digit shorthand, other lengths
        /// and non-hex characters all fall back to the theme's primary text color.
        /// </summary>
        private static RGBA HexToColor(string hex)
        {
            hex = hex?.TrimStart('#') ?? "";

            if (hex.Length == 6 &&
                int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int r) &&
                int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int g) &&
                int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int b))
            {
                return new RGBA(r / 255.0, g / 255.0, b / 255.0, 1.0);
            }

            return ArcanumGuiTheme.TextPrimary;
        }

        /// <summary>
        /// Always returns true, so the click counts as handled even when nothing is sent. The flags
        /// prevent a second request while one is pending or after success. The empty check here is
        /// only a client-side shortcut; the server validates the contents again.
        /// </summary>
        private bool OnDisenchantClicked()
        {
            if (_disenchantInProgress || _disenchantApplied) return true;
            if (disenchantInv == null) return true;

            bool hasItems = false;
            for (int i = 0; i < disenchantInv.Count; i++)
            {
                if (disenchantInv[i]?.Empty == false)
                {
                    hasItems = true;
                    break;
                }
            }

            if (!hasItems)
            {
                capi.TriggerIngameError(this, "disenchant-empty", L("brinevan:disenchant-error-empty"));
                return true;
            }

            _disenchantInProgress = true;
            // The inventory is locked before the packet goes out, so slots cannot change while the
            // server computes the value. Every result path (success, failure or close) unlocks it
            // again.
            DisenchantSlot.LockInventory(disenchantInv?.InventoryID);

            capi.Network.GetChannel(NetworkChannel)
                .SendPacket(new DisenchantRequestMessage { InventoryId = disenchantInv.InventoryID });
            return true;
        }

        internal void ShowSuccess(int amount, string currencyNameKey)
        {
            // In-progress must be cleared before TryClose, or the override would refuse to close.
            // Setting applied makes OnGuiClosed skip the close message, because the server has
            // already closed the inventory after paying out.
            _disenchantInProgress = false;
            _disenchantApplied = true;
            DisenchantSlot.UnlockInventory(InventoryId);
            string currencyName = LocalizationUtils.GetSafe(currencyNameKey);
            string message = L("brinevan:disenchant-success", amount, currencyName);
            capi.ShowChatMessage(message);
            TryClose();
        }

        /// <summary>
        /// The dialog stays open and the lock is released, so the player can change the items and
        /// try again. An empty error key shows the generic failure text.
        /// </summary>
        internal void ShowFailure(string errorKey)
        {
            _disenchantInProgress = false;
            _disenchantApplied = false;
            DisenchantSlot.UnlockInventory(InventoryId);
            string message = !string.IsNullOrWhiteSpace(errorKey)
                ? L(errorKey)
                : L("brinevan:disenchant-error-failed");
            capi.TriggerIngameError(this, "disenchant-failed", message);
        }

        private void OnCloseClicked()
        {
            // After a success the close button does nothing; the dialog is only closed from
            // ShowSuccess.
            if (_disenchantApplied) return;
            TryClose();
        }

        public override bool TryClose()
        {
            // Closing is refused while a request is pending, so a result can never arrive after
            // the dialog and its lock are gone.
            if (_disenchantInProgress) return false;
            return base.TryClose();
        }

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            capi.World.Player.InventoryManager.OpenInventory(disenchantInv);
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();

            // These flags must be read before they are reset below. A plain close asks the server
            // to return the slot contents to the player.
            if (!_disenchantApplied && !_suppressServerCloseOnGuiClosed)
            {
                capi.Network.GetChannel(NetworkChannel)
                    .SendPacket(new DisenchantCloseMessage { InventoryId = disenchantInv.InventoryID });
            }

            _disenchantInProgress = false;
            _disenchantApplied = false;
            DisenchantSlot.UnlockInventory(InventoryId);

            if (!_suppressServerCloseOnGuiClosed)
            {
                capi.World.Player.InventoryManager.CloseInventoryAndSync(disenchantInv);
            }

            _suppressServerCloseOnGuiClosed = false;
            ActiveGui = null;
        }

        /// <summary>
        /// Looks up each key once through LocalizationUtils and caches the template, storing ""
        /// when the lookup gives null. Arguments go through string.Format. A template whose
        /// placeholders do not match the arguments raises FormatException, and then the raw
        /// template is returned instead of throwing.
        /// </summary>
        private string L(string key, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";

            if (!_locCache.TryGetValue(key, out string template))
            {
                template = LocalizationUtils.GetSafe(key);
                _locCache[key] = template ?? "";
            }

            if (args == null || args.Length == 0 || string.IsNullOrWhiteSpace(template))
                return template ?? "";

            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }
    }
}
