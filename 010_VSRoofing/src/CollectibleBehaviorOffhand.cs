/*
 * Lets the collectible this behavior is attached to go in the offhand slot, while keeping its
 * existing storage flags.
 */
using Vintagestory.API.Common;

namespace VSRoofing;

public class CollectibleBehaviorOffhand(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    public override EnumItemStorageFlags GetStorageFlags(ItemStack stack, ref EnumHandling handling)
    {
        var collectibleStorageFlags = stack.Collectible.StorageFlags;

        handling = EnumHandling.Handled;

        // Bitwise OR adds the Offhand bit and leaves any flags already set untouched.
        return collectibleStorageFlags | EnumItemStorageFlags.Offhand;
    }
}
