// Stand-in of ArcanumLib's type ArcanumLib.Common.InventorySlotPacketGuard: checks the shape of an inventory slot packet
// before the inventory handles it.
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace ArcanumLib.Common
{
    public static class InventorySlotPacketGuard
    {
        /// <summary>A slot click must read whole and name a slot of the given inventory; a move must read whole, name slots
        /// that exist, move a positive quantity, and run between the given inventory and one of the player's own inventories
        /// (or within the given inventory).</summary>
        public static bool IsValid(IPlayer player, IInventory inventory, int packetId, byte[] data)
        {
            if (player?.InventoryManager == null || inventory == null) return false;
            if (packetId == InventoryNetworkUtil.ActivateInventorySlot)
                return InventoryNetworkUtil.TryReadClick(data, out var click) && click.TargetInventoryId == inventory.InventoryID
                    && click.TargetSlot >= 0 && click.TargetSlot < inventory.Count;
            if (packetId != InventoryNetworkUtil.MoveItemstack) return false;
            if (!InventoryNetworkUtil.TryReadMove(data, out var si, out int ss, out var ti, out int ts, out int q) || q <= 0) return false;
            if (si != inventory.InventoryID && ti != inventory.InventoryID) return false;
            var invs = player.InventoryManager.Inventories;
            if (!invs.TryGetValue(si, out var src) || !invs.TryGetValue(ti, out var dst)) return false;
            return ss >= 0 && ss < src.Count && ts >= 0 && ts < dst.Count;
        }
    }
}
