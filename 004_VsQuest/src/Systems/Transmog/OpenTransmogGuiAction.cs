/*
 * Opens a three-slot transmog inventory for a player and tells that player's client to show its
 * GUI. Execute first looks up any inventory already open under the same per-player id, returns
 * items in its first two slots to the player, clears the third and closes it. It then opens a new
 * inventory under that id and sends the id in a packet.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using ArcanumLib.Inventory;
using ProtoBuf;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;


namespace VsQuest.Systems.Transmog
{
    public class OpenTransmogGuiAction : IQuestAction
    {
        public void Execute(ICoreServerAPI sapi, QuestMessage message, IServerPlayer byPlayer, string[] args)
        {
            if (sapi == null || byPlayer == null) return;

            // Return any items currently in the transmog slots before closing the old inventory
            string oldInvId = "transmog-" + byPlayer.PlayerUID;
            var oldInv = byPlayer.InventoryManager.GetInventory(oldInvId);
            if (oldInv != null)
            {
                // The loop stops after two slots, or sooner if the old inventory has fewer than
                // two.
                for (int i = 0; i < 2 && i < oldInv.Count; i++)
                {
                    var slot = oldInv[i];
                    if (slot == null || slot.Empty) continue;
                    var stack = slot.Itemstack;
                    // The slot is emptied before the stack is handed out, so the item is never
                    // both in the slot and with the player.
                    slot.Itemstack = null;
                    slot.MarkDirty();
                    byPlayer.TryGiveOrDrop(stack);
                }
                // Clear the preview slot
                if (oldInv.Count > 2)
                {
                    oldInv[2].Itemstack = null;
                    oldInv[2].MarkDirty();
                }
                byPlayer.InventoryManager.CloseInventory(oldInv);
            }

            // Create 3-slot custom inventory
            string invId = "transmog-" + byPlayer.PlayerUID;
            // The id equals oldInvId, so the next Execute for this player finds and empties this
            // inventory.
            var customInv = new InventoryGeneric(3, invId, sapi,
                (int id, InventoryGeneric inventory) =>
                {
                    // Index 0 gets a source slot and index 1 a target slot; any other index, here
                    // only 2, gets a preview slot.
                    return id switch
                    {
                        0 => new TransmogSourceSlot(inventory),
                        1 => new TransmogTargetSlot(inventory),
                        _ => new TransmogPreviewSlot(inventory)
                    };
                });

            byPlayer.InventoryManager.OpenInventory(customInv);

            // Tell client to open GUI
            var channel = sapi.Network.GetChannel("brinevan:transmog");
            channel.SendPacket(new OpenTransmogGuiPacket { InventoryId = invId }, byPlayer);
        }
    }

    /// <summary>
    /// AllPublic lets protobuf serialize public fields such as InventoryId without per-field
    /// attributes.
    /// </summary>
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class OpenTransmogGuiPacket
    {
        public string InventoryId;
    }
}
