// Stand-in of the maker's POI mod system cyterexpoi (global namespace; the mod is absent): its POIs, read from
// ModConfig/cyterexpoi.json (POI id → the text its holograms show), and its hologram integration.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

public class cyterexpoi : ModSystem
{
    public PoiWorldState WorldState { get; } = new PoiWorldState();
    public PoiHologramIntegration HologramIntegration { get; private set; }

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    /// <summary>Loads the POIs of the config file and starts the hologram integration.</summary>
    public override void StartServerSide(ICoreServerAPI api)
    {
        foreach (var poi in api.LoadModConfig<Dictionary<string, string>>("cyterexpoi.json") ?? new Dictionary<string, string>())
            WorldState.Pois[poi.Key] = poi.Value;
        HologramIntegration = new PoiHologramIntegration(api, WorldState);
    }
}
