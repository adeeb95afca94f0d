// Stand-in of ArcanumLib's type ArcanumLib.Common.BlockEntityAccessGate: decides whether a player may open or use a
// block entity, from the world's land claims and the player's privileges.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace ArcanumLib.Common
{
    public static class BlockEntityAccessGate
    {
        /// <summary>Players with this privilege use blocks inside every claim.</summary>
        public const string BypassPrivilege = Privilege.useblockseverywhere;

        /// <summary>Open needs use access at the position: granted outside claims, to the owner and permitted players,
        /// where the claim lets everyone use, and to players holding the bypass privilege.</summary>
        public static bool CheckAccess(ICoreServerAPI sapi, IServerPlayer player, BlockPos pos, BlockEntityAction action, string modid)
        {
            if (sapi == null || player == null || pos == null) return false;
            if (player.HasPrivilege(BypassPrivilege)) return true;
            return sapi.World.Claims.TestAccess(player, pos, EnumBlockAccessFlags.Use) == EnumWorldAccessResponse.Granted;
        }

        /// <summary>Packet ids below 1000 that are inventory slot packets of the engine.</summary>
        public static bool IsInventoryPacket(int packetId) => packetId == InventoryNetworkUtil.ActivateInventorySlot || packetId == InventoryNetworkUtil.MoveItemstack;

        /// <summary>The player may use the inventory when they have access to the block and have opened it.</summary>
        public static bool CanUseInventory(ICoreServerAPI sapi, IServerPlayer player, BlockPos pos, IInventory inventory, string modid)
            => inventory != null && CheckAccess(sapi, player, pos, BlockEntityAction.Open, modid)
               && player.InventoryManager.Inventories.ContainsKey(inventory.InventoryID);
    }
}
