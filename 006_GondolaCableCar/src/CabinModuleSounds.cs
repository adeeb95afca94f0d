using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Material sound for cabin and module inventory changes.</summary>
internal static class CabinModuleSounds
{
    /// <summary>
    /// Place sounds use the block's authored sound only when it has a location; pickups always use
    /// the generic collect sound.
    /// </summary>
    internal static SoundAttributes Sound(BlockSounds? native, bool pickup, bool ceramic = false)
    {
        if (!pickup && native?.Place is { Location: not null } sound) return sound;
        // Without an authored place sound, fall back to a generic material sound;
        // ceramic fittings use the ceramic one.
        return new SoundAttributes(new(pickup ? "game:sounds/player/collect" :
            ceramic ? "game:sounds/block/ceramicplace" : "game:sounds/block/planks"), true);
    }
    /// <summary>Plays only the authored sound group of a successful inventory change.</summary>
    internal static void Play(IWorldAccessor world, Vec3d point, int dimension,
        BlockSounds? native, bool pickup, bool ceramic = false)
    {
        // Only the server plays the sound, which keeps a sound from being played once on each
        // side.
        if (world.Side == EnumAppSide.Server)
            world.PlaySoundAt(Sound(native, pickup, ceramic), point.X, point.Y, point.Z, dimension);
    }
    internal static ItemStack[]? Before(IWorldAccessor world, InventoryBase? inventory) =>
        world.Side == EnumAppSide.Server && inventory != null
            ? inventory.Select(s => s.Itemstack).ToArray() : null;
    internal static void After(IWorldAccessor world, InventoryBase? inventory,
        ItemStack[]? before, Vec3d point, int dimension)
    {
        // A slot-count change between the snapshot and now skips sound entirely rather than
        // comparing mismatched slots.
        if (before == null || inventory == null || before.Length != inventory.Count) return;
        for (int i = 0; i < before.Length; i++)
        {
            var now = inventory[i].Itemstack;
            // Only an empty-to-filled or filled-to-empty slot counts; swapping one stack for
            // another in a slot plays nothing.
            if ((before[i] == null) == (now == null)) continue;
            bool pickup = now == null;
            Play(world, point, dimension,
                (pickup ? before[i] : now)?.Block?.Sounds, pickup);
            // At most one sound per change, taken from the first slot that changed.
            return;
        }
    }
}
