/*
 * Maps a held stack to the house module kind it places, and to the block variant used for it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeUtilityFurniture
{
    internal static bool TryKind(ItemStack stack, out LargeHouseModuleKind kind)
    {
        kind = LargeHouseModuleKind.Seat;
        if (stack is null || stack.StackSize <= 0) return false;
        // The extruder needs this exact type and its canonical code; other blocks need the game
        // domain, and quern and clay oven are also exact-type matches before molds are tried.
        if (stack.Block?.GetType() == typeof(BlockCableExtruder) &&
            stack.Block.Code == BlockCableExtruder.CanonicalCode)
        {
            kind = LargeHouseModuleKind.CableExtruder;
            return true;
        }
        if (stack.Block?.Code?.Domain != "game") return false;
        if (stack.Block.GetType() == typeof(BlockQuern))
        {
            kind = LargeHouseModuleKind.Quern;
            return true;
        }
        if (stack.Block.GetType() == typeof(BlockClayOven))
        {
            kind = LargeHouseModuleKind.Oven;
            return true;
        }
        return LargeMoldFurniture.TryKind(stack, out kind);
    }
    /// <summary>
    /// Ovens and mold racks, subclasses included, resolve to their north-facing variant; other
    /// blocks are returned unchanged.
    /// </summary>
    internal static Block Canonical(ICoreAPI api, ItemStack stack) =>
        stack.Block is BlockClayOven or BlockMoldRack ?
            api.World.GetBlock(stack.Block.CodeWithVariant("side", "north")) : stack.Block;
}
