/*
 * Runs a per-player, two-slot reroll inventory on the server and opens the matching dialog on the
 * client. The constructor registers the handlers for open, execute and close messages and for
 * player leave. An open request returns and closes any earlier reroll inventory, creates a new one
 * named after the player's UID, and sends that id to the client. An execute request consumes one
 * item from each slot when both resolve to the same reroll group, gives a random action item from
 * that group, and replies with a success flag. Close and logout hand any slot contents back to the
 * player.
 */
using System;
using VsQuest.Gui.Reroll;
using ArcanumLib.Inventory;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace VsQuest;
public class RerollGuiNetworkHandler {
    private readonly ICoreServerAPI sapi;

    public RerollGuiNetworkHandler(ICoreServerAPI sapi) {
        this.sapi = sapi;

        // On logout, items still sitting in the reroll slots are given back.
        sapi.Event.PlayerLeave += OnPlayerLeave;
        sapi.Network.GetChannel(VsQuestNetworkRegistry.RerollChannel)
            .SetMessageHandler<OpenRerollGuiMessage>(OnOpenGuiMessage);
        sapi.Network.GetChannel(VsQuestNetworkRegistry.RerollGuiChannel)
            .SetMessageHandler<RerollCloseMessage>(OnCloseMessage)
            .SetMessageHandler<ExecuteRerollMessage>(OnExecuteMessage);
    }

    /// <summary>Client: opens the reroll dialog on the inventory the server opened.</summary>
    public static void OpenClientGui(ICoreClientAPI capi, OpenRerollGuiPacket packet) {
        // Any reroll dialog already open is closed before the new one opens; a null packet gives a
        // null inventory id rather than throwing.
        RerollGui.ActiveGui?.CloseSupersededByOpen(packet?.InventoryId);
        new RerollGui(capi, null, packet?.InventoryId).TryOpen();
    }

    /// <summary>
    /// Takes one item from each slot (both of one reroll group) and gives a random action item
    /// of that group, another than the source when the group has more than one.
    /// </summary>
    public void OnExecuteMessage(IServerPlayer fromPlayer, ExecuteRerollMessage message) {
        bool ok = false;
        var inv = fromPlayer?.InventoryManager?.GetInventory(message?.InventoryId ?? "");
        // The ordinal id check means only the sender's own reroll inventory, named after their
        // UID, is ever acted on.
        if (inv != null && string.Equals(message.InventoryId, $"reroll-{fromPlayer.PlayerUID}", StringComparison.Ordinal)) {
            var source = inv[0]?.Itemstack;
            var target = inv[1]?.Itemstack;
            string group = RerollSlotResolver.ResolveGroup(source);
            if (source != null && target != null && !string.IsNullOrWhiteSpace(group)
                && string.Equals(group, RerollSlotResolver.ResolveGroup(target), StringComparison.OrdinalIgnoreCase)) {
                // If the item system is absent, the empty fallback registry gives an empty pool,
                // so the reroll fails and no items are consumed.
                var registry = sapi.ModLoader.GetModSystem<ItemSystem>()?.ActionItemRegistry ?? new Dictionary<string, ActionItem>();
                // The pool is every registered action item whose rerollGroup attribute matches the
                // slot group, ignoring case.
                var pool = registry.Values.Where(a => a.attributes != null && a.attributes.TryGetValue("rerollGroup", out var g)
                    && string.Equals(g?.ToString(), group, StringComparison.OrdinalIgnoreCase)).ToList();
                string sourceId = source.Attributes.GetString(ItemAttributeUtils.ActionItemIdKey);
                // For example, pool {a, b, c} with source b becomes {a, c}; a pool of only {b} is
                // kept, so the same item can come back.
                if (pool.Count > 1) pool.RemoveAll(a => string.Equals(a.id, sourceId, StringComparison.OrdinalIgnoreCase));
                // Rand.Next(pool.Count) yields an index from 0 to Count - 1.
                var picked = pool.Count > 0 ? pool[sapi.World.Rand.Next(pool.Count)] : null;
                if (picked != null && ItemAttributeUtils.TryResolveCollectible(sapi, picked.itemCode, out var collectible)) {
                    var result = new ItemStack(collectible, 1);
                    ItemAttributeUtils.ApplyActionItemAttributes(result, picked);
                    // Both inputs are taken only after the result stack is built, so a failed
                    // collectible lookup leaves the slots untouched.
                    inv[0].TakeOut(1); inv[0].MarkDirty();
                    inv[1].TakeOut(1); inv[1].MarkDirty();
                    fromPlayer.TryGiveOrDrop(result);
                    ok = true;
                }
            }
        }
        // Every request from a non-null player gets a reply, and Success is false if any check
        // failed.
        if (fromPlayer != null) sapi.Network.GetChannel(VsQuestNetworkRegistry.RerollChannel).SendPacket(new RerollResultMessage { InventoryId = message?.InventoryId, Success = ok }, fromPlayer);
    }

    private void OnPlayerLeave(IServerPlayer player) {

        if (player?.InventoryManager == null) return;

        var inv = player.InventoryManager.GetInventory($"reroll-{player.PlayerUID}");

        if (inv != null) ReturnInventoryItems(player, inv);
    }

    public void OnOpenGuiMessage(IServerPlayer fromPlayer, OpenRerollGuiMessage message) {
        
        if (fromPlayer?.InventoryManager == null) return;
        
        string inventoryId = $"reroll-{fromPlayer.PlayerUID}";

        IInventory existingInv = fromPlayer.InventoryManager.GetInventory(inventoryId);

        if (existingInv != null) {
            // Earlier contents are returned before the old inventory is closed, so reopening the
            // dialog loses nothing.
            ReturnInventoryItems(fromPlayer, existingInv);
            fromPlayer.InventoryManager.CloseInventory(existingInv);
        }

        // Slot 0 is the source and slot 1 the target, the same indexes OnExecuteMessage reads.
        var inv = new InventoryGeneric(2, inventoryId, sapi, (id, inventory) =>  id == 0 ? new RerollSourceSlot(inventory) : new RerollTargetSlot(inventory));

        fromPlayer.InventoryManager.OpenInventory(inv);

        sapi.Network.GetChannel("brinevan-reroll").SendPacket(new OpenRerollGuiPacket { InventoryId = inventoryId }, fromPlayer);
    }

    public void OnCloseMessage(IServerPlayer fromPlayer, RerollCloseMessage message) {
        
        if (fromPlayer?.InventoryManager == null) return;
        
        if (string.IsNullOrWhiteSpace(message?.InventoryId)) return;

        if (!string.Equals(message.InventoryId, $"reroll-{fromPlayer.PlayerUID}", StringComparison.Ordinal)) return;
        
        var inv = fromPlayer.InventoryManager.GetInventory(message.InventoryId);
        
        if (inv == null) return;

        // Here closeAfter is true, so the inventory is also closed, unlike on logout, where items
        // are only returned.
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
            // The slot is emptied and marked dirty before the stack is handed over, so the stack
            // does not stay in the slot as well.
            slot.Itemstack = null;
            slot.MarkDirty();

            fromPlayer.TryGiveOrDrop(stackToReturn);
        }

        if (closeAfter) {
            fromPlayer.InventoryManager.CloseInventory(inv);
        }
    }
}
