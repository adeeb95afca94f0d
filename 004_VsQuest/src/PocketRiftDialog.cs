/*
 * Shows in a client window an inventory whose contents come from a server packet. Open first
 * closes any dialog already on screen. It then reuses the client inventory with that id or builds
 * a new one, loads the sent contents into it, and opens a fresh dialog. The one static field holds
 * the dialog currently shown. Closing the dialog closes the inventory on the client and plays the
 * close sound.
 */
using System;
using System.Linq;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// The rift is a real server inventory; this dialog only mirrors it. Closing the dialog closes the inventory.
    /// </summary>
    public class PocketRiftDialog : GuiDialogGeneric
    {
        static PocketRiftDialog current;

        /// <summary>Re-point the dialog at (possibly new) inventory contents.</summary>
        public static void Open(ICoreClientAPI capi, string inventoryId, int slots, byte[] contents)
        {
            current?.TryClose();
            var mgr = capi.World.Player.InventoryManager;
            var inv = mgr.GetInventory(inventoryId);
            // A cached inventory with fewer slots than the packet reports is dropped and rebuilt.
            // For example, 30 cached slots and 60 sent gives a new 60-slot inventory.
            if (inv != null && inv.Count < slots) { mgr.CloseInventory(inv); inv = null; }   // stale size
            if (inv == null) { inv = PocketRiftSystem.Create(slots, inventoryId, capi); mgr.OpenInventory(inv); }
            // Null or empty contents leave the existing slots untouched.
            if (contents != null && contents.Length > 0 && inv is InventoryBase b)
                b.FromTreeAttributes(TreeAttribute.CreateFromBytes(contents));
            current = new PocketRiftDialog(capi, inv);
            current.TryOpen();
        }

        readonly IInventory inv;

        PocketRiftDialog(ICoreClientAPI capi, IInventory inv) : base(Lang.Get("brinevan:pocketrift-title"), capi)
        {
            this.inv = inv;
            // Inventories of 31 or more slots use 10 columns and smaller ones use 6. For example,
            // 60 slots gives 10 columns and 6 rows, while 30 slots gives 6 columns and (30+5)/6 =
            // 5 rows.
            int cols = inv.Count > 30 ? 10 : 6;
            int rows = (inv.Count + cols - 1) / cols;

            ElementBounds grid = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
            grid.BothSizing = ElementSizing.FitToChildren;
            ElementBounds slotGrid = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, GuiStyle.TitleBarHeight, cols, rows);
            grid.WithChildren(slotGrid);

            SingleComposer = capi.Gui.CreateCompo("cyterexpocketrift", ElementStdBounds.AutosizedMainDialog
                .WithAlignment(EnumDialogArea.RightMiddle)
                .WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0))
                .AddShadedDialogBG(grid)
                .AddDialogTitleBar(DialogTitle, () => TryClose())
                .BeginChildElements(grid)
                .AddItemSlotGrid(inv, p => capi.Network.SendPacketClient(p), cols, slotGrid, "slots")
                .EndChildElements()
                .Compose();
        }

        /// <summary>
        /// Null means no hotkey toggles this dialog, so it opens only through Open.
        /// </summary>
        public override string ToggleKeyCombinationCode => null;

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            capi.World.Player.InventoryManager.CloseInventory(inv);
            capi.World.PlaySoundAt(PocketRiftSystem.SoundClose, capi.World.Player.Entity, null, false, 8, 0.7f);
            // This field is cleared only if it still points here, so closing an older dialog never
            // drops a newer one.
            if (current == this) current = null;
        }
    }
}
