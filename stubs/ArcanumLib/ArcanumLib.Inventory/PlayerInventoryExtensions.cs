// Stand-in of the maker's type ArcanumLib.Inventory.PlayerInventoryExtensions: give a stack to a player, dropping what does not fit at their feet.
using Vintagestory.API.Common;

namespace ArcanumLib.Inventory
{
    public static class PlayerInventoryExtensions
    {
        /// <summary>True when all of the stack went into the inventory; otherwise the rest was dropped at the player.</summary>
        public static bool TryGiveOrDrop(this IPlayer player, ItemStack stack)
        {
            if (player?.Entity == null || stack == null || stack.StackSize <= 0) return false;
            bool given = player.InventoryManager.TryGiveItemstack(stack, true);
            if (given) return true; // the stack may have moved whole into a slot, keeping its size
            if (stack.StackSize > 0) player.Entity.World.SpawnItemEntity(stack, player.Entity.Pos.XYZ);
            return false;
        }

        /// <summary>As above, but what does not fit is dropped at the given position.</summary>
        public static bool TryGiveOrDrop(this IPlayer player, ItemStack stack, IWorldAccessor world, global::Vintagestory.API.MathTools.Vec3d dropPos)
        {
            if (player?.InventoryManager == null || stack == null || stack.StackSize <= 0) return false;
            bool given = player.InventoryManager.TryGiveItemstack(stack, true);
            if (given) return true; // the stack may have moved whole into a slot, keeping its size
            if (stack.StackSize > 0) world?.SpawnItemEntity(stack, dropPos ?? player.Entity?.Pos.XYZ);
            return false;
        }
    }
}
