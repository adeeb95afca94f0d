/*
 * Keeps static sets of loaded cabin entities for per-frame visual work. BeginRenderFrame and
 * EndRenderFrame bracket each frame, calling BeginVisualFrame and EndVisualFrame on the small and
 * regular cabins. Large cabins are only tracked and exposed, not framed. Unregistering a small or
 * regular cabin ends its frame before removal, and Clear ends the frame for every remaining cabin
 * before emptying all three sets.
 */
namespace GondolaCableCar;

/// <summary>Registry of loaded cabin entities for per-frame visual updates.</summary>
internal static class GondolaCabinVisualRuntime
{
    /// <summary>
    /// Sets make registering the same cabin twice a no-op, and removing an unregistered cabin does
    /// nothing.
    /// </summary>
    private static readonly HashSet<EntityGondolaCabin> Cabins = [];
    private static readonly HashSet<EntitySmallGondolaCabin> SmallCabins = [];
    private static readonly HashSet<EntityLargeGondolaCabin> LargeCabins = [];

    internal static IEnumerable<EntityGondolaCabin> LoadedCabins => Cabins;
    internal static IEnumerable<EntityLargeGondolaCabin> LoadedLargeCabins => LargeCabins;

    internal static void Register(EntityLargeGondolaCabin cabin)
        => LargeCabins.Add(cabin);
    internal static void Unregister(EntityLargeGondolaCabin cabin)
        => LargeCabins.Remove(cabin);

    internal static void Register(EntitySmallGondolaCabin cabin)
        => SmallCabins.Add(cabin);
    internal static void Unregister(EntitySmallGondolaCabin cabin)
    {
        // The frame is ended before removal, so a cabin dropped in the middle of a frame is not
        // left in its begun state.
        cabin.EndVisualFrame();
        SmallCabins.Remove(cabin);
    }

    internal static void Register(EntityGondolaCabin cabin)
        => Cabins.Add(cabin);

    internal static void Unregister(EntityGondolaCabin cabin)
    {
        cabin.EndVisualFrame();
        Cabins.Remove(cabin);
    }

    internal static void BeginRenderFrame()
    {
        foreach (EntitySmallGondolaCabin cabin in SmallCabins)
        {
            cabin.BeginVisualFrame();
        }
        foreach (EntityGondolaCabin cabin in Cabins)
        {
            cabin.BeginVisualFrame();
        }
    }

    internal static void EndRenderFrame()
    {
        foreach (EntitySmallGondolaCabin cabin in SmallCabins)
        {
            cabin.EndVisualFrame();
        }
        foreach (EntityGondolaCabin cabin in Cabins)
        {
            cabin.EndVisualFrame();
        }
    }

    internal static void Clear()
    {
        EndRenderFrame();
        Cabins.Clear();
        SmallCabins.Clear();
        LargeCabins.Clear();
    }
}
