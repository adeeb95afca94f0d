using System;
using VsQuest.Gui.Reroll;
using ArcanumLib.Inventory;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest;
public class RerollGuiNetworkHandler {
    private readonly ICoreServerAPI sapi;

    public RerollGuiNetworkHandler(ICoreServerAPI sapi) {
        this.sapi = sapi;

        sapi.Event.PlayerLeave += OnPlayerLeave;
    }

    private void OnPlayerLeave(IServerPlayer player) {

        if (player?.InventoryManager == null) return;

        // Same id format that OnOpenGuiMessage builds, so this lookup finds the inventory opened
        // for this player.
        var inv = player.InventoryManager.GetInventory($"reroll-{player.PlayerUID}");

        if (inv != null) ReturnInventoryItems(player, inv);
    }

    public void OnOpenGuiMessage(IServerPlayer fromPlayer, OpenRerollGuiMessage message) {
        
        if (fromPlayer?.InventoryManager == null) return;
        
        string inventoryId = $"reroll-{fromPlayer.PlayerUID}";

        IInventory existingInv = fromPlayer.InventoryManager.GetInventory(inventoryId);

        // Reopening while one is still open: empty it first, then close it, so items in the
        // replaced inventory are not lost.
        if (existingInv != null) {
            ReturnInventoryItems(fromPlayer, existingInv);
            fromPlayer.InventoryManager.CloseInventory(existingInv);
        }

        // Slot 0 takes the source item and slot 1 holds the target.
        var inv = new InventoryGeneric(2, inventoryId, sapi, (id, inventory) =>  id == 0 ? new RerollSourceSlot(inventory) : new RerollTargetSlot(inventory));

        fromPlayer.InventoryManager.OpenInventory(inv);

        sapi.Network.GetChannel("brinevan-reroll").SendPacket(new OpenRerollGuiPacket { InventoryId = inventoryId }, fromPlayer);
    }

    public void OnCloseMessage(IServerPlayer fromPlayer, RerollCloseMessage message) {
        
        if (fromPlayer?.InventoryManager == null) return;
        
        if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;

        // Only the sender's own reroll inventory may be emptied. An id naming any other inventory
        // is ignored.
        if (!string.Equals(message.InventoryId, $"reroll-{fromPlayer.PlayerUID}", StringComparison.Ordinal)) return;
        
        var inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
        
        if (inv == null) return;

        ReturnInventoryItems(fromPlayer, inv, true);
    }

    /// <summary>
    ///  ReturnInventoryItems: Returns items from the reroll GUI inventory back
    ///  to the player's main inventory when closing the GUI or if the player logs out.
    ///  This prevents item loss if the inventory isn't emptied before closing.
    /// </summary>
    private void ReturnInventoryItems(IServerPlayer fromPlayer, IInventory inv, bool closeAfter = false) {
        
        if (inv == null) return;

        foreach (var slot in inv) {

            if (slot == null || slot.Empty)continue;
            
            ItemStack stackToReturn = slot.Itemstack;
            // The slot is cleared before the stack is handed over, so the item never sits in both
            // places.
            slot.Itemstack = null;
            slot.MarkDirty();

            fromPlayer.TryGiveOrDrop(stackToReturn);
        }

        if (closeAfter) {
            fromPlayer.InventoryManager.CloseInventory(inv);
        }
    }
}
