/*
 * Client dialog where the player places two items that share a reroll group and asks the server to
 * reroll them. The constructor picks an inventory: the one passed in, one found by id in the
 * player's inventory manager, or a new two-slot inventory with a source slot at 0 and a target
 * slot at 1. It then subscribes to RerollState.SlotModified and composes the dialog. A click locks
 * the inventory in RerollState and sends ExecuteRerollMessage. OnRerollFinished later unlocks it
 * and then either closes the dialog or re-enables the button. Closing sends RerollCloseMessage
 * unless a replacement dialog is taking over, then unlocks the inventory, unsubscribes and clears
 * ActiveGui.
 */
using System;
using System.Collections.Concurrent;
using ArcanumLib.Gui;
using ArcanumLib.Gui.Controls;
using ArcanumLib.Gui.Theme;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using VsQuest.Gui.Reroll;

namespace VsQuest
{
    /// <summary>
    /// Client-side reroll UI: two item slots with a drawn plus symbol and a reroll button.
    /// </summary>
    public class RerollGui : GuiDialog
    {
        private const string NetworkChannel = "brinevan:reroll";

        private InventoryGeneric rerollInv;
        /// <summary>
        /// Set when the server reports success. Together with _rerollInProgress it keeps the button
        /// disabled and turns further clicks into no-ops.
        /// </summary>
        private bool _rerollApplied;
        /// <summary>
        /// True from the click until OnRerollFinished, so a second ExecuteRerollMessage cannot be
        /// sent while one is pending.
        /// </summary>
        private bool _rerollInProgress;
        // True while a replacement dialog is being opened. In that handoff the
        // server inventory must stay subscribed through GUI close.
        private bool _suppressServerCloseOnGuiClosed;
        /// <summary>
        /// Points at the most recently constructed dialog. A new dialog overwrites it, and it is
        /// set to null in OnGuiClosed.
        /// </summary>
        internal static RerollGui ActiveGui;

        /// <summary>
        /// Null means no key combination toggles this dialog.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public RerollGui(ICoreClientAPI capi, InventoryGeneric serverInv, string inventoryId) : base(capi)
        {
            ActiveGui = this;
            if (serverInv != null)
            {
                rerollInv = serverInv;
            }
            else if (!string.IsNullOrWhiteSpace(inventoryId))
            {
                rerollInv = capi.World.Player?.InventoryManager?.GetInventory(inventoryId) as InventoryGeneric;
            }
            if (rerollInv == null)
            {
                // Without an id, the fallback is "reroll-" plus the player UID. The slot factory
                // puts a RerollSourceSlot at index 0 and a RerollTargetSlot at every other index.
                string invId = inventoryId ?? ("reroll-" + capi.World.Player.PlayerUID);
                rerollInv = new InventoryGeneric(2, invId, capi, (id, inv) =>
                    id == 0 ? (ItemSlot)new RerollSourceSlot(inv) : new RerollTargetSlot(inv));
            }
            RerollState.SlotModified += OnSlotModified;
            ComposeDialog();
        }

        public RerollGui(ICoreClientAPI capi) : this(capi, null, null)
        {
        }

        internal string InventoryId => rerollInv?.InventoryID;

        private void OnSlotModified()
        {
            // If the event fires while the dialog is closed, the handler removes itself so a
            // closed dialog stops reacting.
            if (!IsOpened())
            {
                RerollState.SlotModified -= OnSlotModified;
                return;
            }
            RefreshValid();
        }

        internal static bool IsInteractionLocked(string inventoryId)
        {
            return RerollState.IsLocked(inventoryId);
        }

        internal void CloseSupersededByOpen(string replacementInventoryId)
        {
            // Setting this before TryClose makes OnGuiClosed skip the RerollCloseMessage, so the
            // server-side inventory stays open for the replacement dialog.
            _suppressServerCloseOnGuiClosed = true;
            _rerollInProgress = false;
            _rerollApplied = false;
            TryClose();
        }

        #region Compose

        public void ComposeDialog()
        {
            // With these values dialogW = 280 + 96 = 376, rerollY = 92 + 80 + 48 + 8 = 228, and
            // dialogH = 228 + 44 + 48 = 320.
            double slotW = 280;
            double dialogW = slotW + 96;
            double slotY = 92;
            double slotSize = 80;
            double rerollY = slotY + slotSize + 48 + 8;
            double dialogH = rerollY + 44 + 48;

            ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fixed(0, 0, dialogW, dialogH).WithParent(dialogBounds);

            double row1X = 48;
            // row2X = 48 + 80 + 24 + 72 + 24 = 248. The source slot ends at 128, which leaves a
            // 120-wide gap between the slots for the plus symbol.
            double row2X = row1X + slotSize + 24 + 72 + 24;

            ElementBounds row1SourceBounds = ElementBounds.Fixed(row1X, slotY, slotSize, slotSize).WithParent(bgBounds);
            ElementBounds row1TargetBounds = ElementBounds.Fixed(row2X, slotY, slotSize, slotSize).WithParent(bgBounds);

            double btnW = 200;
            // (376 - 200) / 2 = 88 centres the button horizontally.
            double btnX = (dialogW - btnW) / 2;
            ElementBounds rerollBtnBounds = ElementBounds.Fixed(btnX, rerollY, btnW, 44).WithParent(bgBounds);

            // RefreshValid looks up the "rerollBtn" key, so renaming it silently leaves the button
            // always in its default state.
            SingleComposer = capi.Gui
                .CreateCompo("RerollGui", dialogBounds)
                .AddArcanumDialogBackground(bgBounds, withTitleBar: false, closeOnOutsideClick: true)
                .AddDialogTitleBar(LocalizationUtils.GetSafe("brinevan:reroll-dialog-title"), OnCloseClicked, bounds: null, key: null)
                .BeginChildElements(bgBounds)
                .AddItemSlot(rerollInv, rerollInv[0], row1SourceBounds, "rerollSource")
                .AddItemSlot(rerollInv, rerollInv[1], row1TargetBounds, "rerollTarget")
                .AddDynamicCustomDraw(ElementBounds.Fill.WithParent(bgBounds), DrawPlus, key: "plusSymbol")
                .AddArcanumButton(LocalizationUtils.GetSafe("brinevan:reroll-button"), OnRerollClicked,
                    rerollBtnBounds, ArcanumButtonStyle.Green, key: "rerollBtn")
                .EndChildElements()
                .Compose();

            RefreshValid();
        }

        private void DrawPlus(Context ctx, ImageSurface surface, ElementBounds b)
        {
            double slotH = b.OuterHeight;
            // The bounds passed in fill the whole background, so centerX lands at 376 / 2 = 188
            // before scaling, midway between 128 and 248. The plus is raised 16 scaled units above
            // the vertical middle.
            double centerX = b.drawX + b.OuterWidth / 2;
            double centerY = b.drawY + slotH / 2 - GuiElement.scaled(16);

            double plusSize = GuiElement.scaled(20);
            double plusBarH = GuiElement.scaled(3);
            ArcanumGuiTheme.TextSecondary.Apply(ctx);
            // Draws a horizontal bar, then a vertical bar, each plusSize long and plusBarH thick,
            // both centred on the same point.
            ctx.Rectangle(centerX - plusSize / 2, centerY - plusBarH / 2, plusSize, plusBarH);
            ctx.Fill();
            ctx.Rectangle(centerX - plusBarH / 2, centerY - plusSize / 2, plusBarH, plusSize);
            ctx.Fill();
        }

        #endregion

        #region Logic

        internal void RefreshValid()
        {
            if (SingleComposer == null) return;
            var btn = SingleComposer.GetElement("rerollBtn") as ArcanumButton;
            if (btn == null) return;
            // The button is enabled only when the items qualify and no reroll is pending or
            // already applied.
            btn.Enabled = CanReroll() && !_rerollInProgress && !_rerollApplied;
        }

        private bool CanReroll()
        {
            if (rerollInv == null) return false;
            var source = rerollInv[0]?.Itemstack;
            var target = rerollInv[1]?.Itemstack;
            if (source == null || target == null) return false;

            // Both stacks must carry a non-blank brinevan:rerollGroup, compared ignoring case. For
            // example, "Rings" and "rings" pass, while a blank source group fails.
            string sGroup = source.Attributes?.GetString("brinevan:rerollGroup");
            string tGroup = target.Attributes?.GetString("brinevan:rerollGroup");
            if (string.IsNullOrWhiteSpace(sGroup) || !string.Equals(sGroup, tGroup, StringComparison.OrdinalIgnoreCase))
                return false;

            // The combined count must be at least 2; one item in each slot gives 1 + 1 = 2 and
            // passes.
            int total = source.StackSize + target.StackSize;
            return total >= 2;
        }

        private bool OnRerollClicked()
        {
            // Every branch returns true, so the click counts as handled even when ignored.
            // CanReroll is checked again because the slots may have changed since the button was
            // last refreshed.
            if (_rerollInProgress || _rerollApplied) return true;
            if (!CanReroll()) return true;

            _rerollInProgress = true;
            // The lock is taken before the packet is sent, so IsInteractionLocked reports this
            // inventory as busy for the whole round trip.
            RerollState.LockInventory(rerollInv?.InventoryID);
            RefreshValid();
            capi.Network.GetChannel(NetworkChannel).SendPacket(new ExecuteRerollMessage
            {
                InventoryId = rerollInv.InventoryID
            });
            return true;
        }

        internal void OnRerollFinished(bool success)
        {
            _rerollInProgress = false;
            // The inventory is unlocked for both outcomes. Failure clears _rerollApplied and
            // re-evaluates the button so the player can try again.
            RerollState.UnlockInventory(rerollInv?.InventoryID);

            if (success)
            {
                _rerollApplied = true;
                TryClose();
            }
            else
            {
                _rerollApplied = false;
                RefreshValid();
            }
        }

        #endregion

        #region GUI Lifecycle

        public override void OnGuiOpened()
        {
            base.OnGuiOpened();
            if (rerollInv != null && capi?.World?.Player?.InventoryManager != null)
            {
                try
                {
                    // Exceptions are logged rather than thrown, so the dialog still counts as
                    // opened if registering the inventory fails.
                    capi.World.Player.InventoryManager.OpenInventory(rerollInv);
                }
                catch (Exception e)
                {
                    QuestLog.Warning("system/errors", "[RerollGui] OnGuiOpened failed: {0}", e);
                }
            }
        }

        public override void OnGuiClosed()
        {
            try
            {
                // The close packet goes out only when no replacement dialog is taking over and
                // there is an inventory id to name.
                if (!_suppressServerCloseOnGuiClosed &&
                    !string.IsNullOrWhiteSpace(InventoryId) &&
                    capi?.Network != null)
                {
                    capi.Network.GetChannel(NetworkChannel).SendPacket(new RerollCloseMessage
                    {
                        InventoryId = InventoryId
                    });
                }
                // Unlocking and unsubscribing happen even when a replacement dialog takes over.
                RerollState.UnlockInventory(InventoryId);
                RerollState.SlotModified -= OnSlotModified;
            }
            catch (Exception e)
            {
                QuestLog.Warning("system/errors", "[RerollGui] cleanup in OnGuiClosed failed: {0}", e);
            }
            // ActiveGui is cleared outside the first try block, and base.OnGuiClosed has its own
            // guard, so a failure in the cleanup skips neither.
            ActiveGui = null;
            try { base.OnGuiClosed(); }
            catch (Exception e) { QuestLog.Warning("system/errors", "[RerollGui] base.OnGuiClosed failed: {0}", e); }
        }

        private void OnCloseClicked()
        {
            TryClose();
        }

        #endregion
    }
}
