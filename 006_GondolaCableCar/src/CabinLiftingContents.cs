using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace GondolaCableCar;

// A cabin may be lifted only when its contents are empty: the furnishings of a
// large cabin, the two accessory slots of a small cabin, or the modules of a
// regular cabin.

internal static class CabinLiftingContents
{
    /// <summary>
    /// Localisation key of the message shown when lifting is refused.
    /// </summary>
    internal const string Error = "gondolacablecar:lifting-modules";

    internal static bool Empty(Entity cabin) => cabin switch
    {
        EntityLargeGondolaCabin l => Empty(l.House?.Furnishings),

        EntitySmallGondolaCabin sm => sm.GetBehavior<EntityBehaviorSmallCabinAccessories>()?.Inventory
            is { Count: 2 } accessories && Empty(accessories),

        EntityGondolaCabin m => Empty(GondolaCabinModules.Inventory(m)),

        _ => false
    };

    /// <summary>
    /// Null furnishings refuse the lift; only an existing, empty list allows it.
    /// </summary>
    internal static bool Empty(LargeHouseFurnishing? furnishings) => furnishings is { Count: 0 };

    internal static bool Empty(InventoryBase? inventory)
    {
        // A missing or zero-slot inventory counts as not empty, so a cabin whose storage cannot be
        // read is never lifted.
        if (inventory is null || inventory.Count == 0) return false;
        for (var index = 0; index < inventory.Count; index++)
            if (!inventory[index].Empty) return false;
        return true;
    }
}
