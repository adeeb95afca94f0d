// Stand-in of the POI mod cyterexpoi's hologram integration (global namespace; the mod is absent): a hologram tied
// to a POI gets the POI's text.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

public class PoiHologramIntegration
{
    readonly ICoreAPI api;
    readonly PoiWorldState state;

    public PoiHologramIntegration(ICoreAPI api, PoiWorldState state) { this.api = api; this.state = state; }

    /// <summary>Writes the POI's text into the hologram block entity at the position (its SetPoiText, reached by name).</summary>
    public void RegisterHologram(string poiId, BlockPos pos)
    {
        if (!state.Pois.TryGetValue(poiId, out var text)) return;
        var be = api.World.BlockAccessor.GetBlockEntity(pos);
        be?.GetType().GetMethod("SetPoiText")?.Invoke(be, new object[] { text as string ?? "" });
    }
}
