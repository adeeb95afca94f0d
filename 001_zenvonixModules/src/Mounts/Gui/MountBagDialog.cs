using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace zenvonix.Modules.Mounts.Gui;

/// <summary>A mount bag rendered as a plain server-backed dialog: the server owns the inventory and this
/// client side is just a window on it. An inventory of more than 30 slots gets a wider grid.</summary>
public class MountBagDialog : GuiDialogGeneric
{
    private static MountBagDialog open;

    private readonly IInventory inv;

    /// <summary>Open (or refresh) a bag window from the server's snapshot.</summary>
    public static void Open(ICoreClientAPI capi, string inventoryId, int slots, byte[] contents)
    {
        // Only one bag window exists at a time; closing the previous one also closes its inventory
        // through OnGuiClosed.
        open?.TryClose();
        // Reuse the client inventory that mirrors this server one if it already exists, but close
        // it first if it is too small.
        var mgr = capi.World.Player.InventoryManager;
        var inv = mgr.GetInventory(inventoryId);
        // An inventory with fewer slots than the snapshot cannot hold it, so it is dropped and
        // rebuilt at the new size.
        if (inv != null && inv.Count < slots) { mgr.CloseInventory(inv); inv = null; }
        if (inv == null)
        {
            inv = new InventoryGeneric(slots, inventoryId, capi);
            mgr.OpenInventory(inv);
        }
        // Only an InventoryBase can load the snapshot; any other inventory is shown as it already
        // is.
        if (contents != null && contents.Length > 0 && inv is InventoryBase b)
            b.FromTreeAttributes(TreeAttribute.CreateFromBytes(contents));
        open = new MountBagDialog(capi, inv);
        open.TryOpen();
    }

    private MountBagDialog(ICoreClientAPI capi, IInventory inv) : base(Lang.Get("zenvonix:mount-bag-title"), capi)
    {
        this.inv = inv;
        // Example: 27 slots use 6 columns and (27 + 5) / 6 = 5 rows; 36 slots use 9 columns and 4
        // rows.
        int cols = inv.Count > 30 ? 9 : 6;
        int rows = (inv.Count + cols - 1) / cols;

        var dialog = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        dialog.BothSizing = ElementSizing.FitToChildren;
        var slotBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 0, GuiStyle.TitleBarHeight, cols, rows);
        dialog.WithChildren(slotBounds);

        SingleComposer = capi.Gui
            .CreateCompo("cyterexmountbag", ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.RightMiddle).WithFixedAlignmentOffset(-GuiStyle.DialogToScreenPadding, 0))
            .AddShadedDialogBG(dialog)
            .AddDialogTitleBar(DialogTitle, () => TryClose())
            .BeginChildElements(dialog)
            .AddItemSlotGrid(inv, p => capi.Network.SendPacketClient(p), cols, slotBounds, "slots")
            .EndChildElements()
            .Compose();
    }

    /// <summary>
    /// Null gives the dialog no hotkey, so it opens only when the server sends a bag.
    /// </summary>
    public override string ToggleKeyCombinationCode => null;
    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        capi.World.Player.InventoryManager.CloseInventory(inv);
        // A newer dialog may already be stored in the field, so it is cleared only while it still
        // points at this one.
        if (open == this) open = null;
    }
}
