// Stand-in of the POI mod cyterexpoi's world state (global namespace; the mod is absent): the known POIs by id.
using System.Collections.Generic;

public class PoiWorldState
{
    public Dictionary<string, object> Pois { get; } = new Dictionary<string, object>();
}
