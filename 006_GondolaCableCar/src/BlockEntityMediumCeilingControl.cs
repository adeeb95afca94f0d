using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using ProtoBuf;

namespace GondolaCableCar;

/// <summary>
/// Block entity for a completed medium-loop utility site. On the server it feeds mechanical-network
/// readings to the medium circuit store and shows the store's direction as a block variant. On the
/// client it drives an axle renderer.
/// </summary>
public sealed class BlockEntityMediumCeilingControl : BlockEntity
{
    /// <summary>
    /// Client-only renderer, built in Initialize when a loop consumer behavior exists; disposed and
    /// cleared on unload or removal.
    /// </summary>
    private StationPowerAxleRenderer axle;

    internal ConstructionSiteState Site =>
        BEBehaviorConstructionUtility.Of(this)?.Construction.State;

    /// <summary>
    /// Returns null unless the site is a completed "stationcontrol" medium-loop profile with no
    /// pending return. Otherwise it looks up the station's structure in the server or client
    /// circuit store, matching the side.
    /// </summary>
    internal MediumCircuitRecord Circuit()
    {
        if (Api is null || Site is not { UtilityMediumLoop: true, ProfileCode: "stationcontrol" } site ||
            site.Phase != ConstructionCompletionPhase.Complete)
            return null;
        GondolaCableCarModSystem system = GondolaCableCarModSystem.For(Api);
        if (system?.ConstructionSites?.HasReturn(site.SiteId) == true)
            return null;
        return Api.Side == EnumAppSide.Server
            ? system?.MediumCircuits?.FindStructure(site.StationId)
            : system?.ClientMediumCircuits?.FindStructure(site.StationId);
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
        {
            // Sampling runs only on the server, every 250 ms.
            RegisterGameTickListener(Sample, 250);
        }
        else if (api is ICoreClientAPI client &&
                 GetBehavior<BEBehaviorMediumLoopConsumer>() is { } behavior)
        {
            axle = new(client, Pos, behavior, false, 0, true);
        }
    }

    private void Sample(float dt)
    {
        // Runs before the completion checks, so the variant follows the store's direction even on
        // an unfinished site.
        RefreshDirection();
        if (Site is not { UtilityMediumLoop: true, Phase: ConstructionCompletionPhase.Complete } site ||
            GetBehavior<BEBehaviorMediumLoopConsumer>() is not { } behavior ||
            GondolaCableCarModSystem.For(Api) is not { } system)
            return;
        MediumCircuitStore store = system.MediumCircuits;
        // Sampling stops while a return is pending or the owning circuit's route is locked; a
        // station with no owning circuit checks the lock with an empty id.
        if (store is null || system.ConstructionSites?.HasReturn(site.SiteId) == true ||
            VirtualTransportInteractionLocks.IsRouteLocked(Api.World, false, store.OwningCircuitId(site.StationId) ?? ""))
            return;
        // The store receives network presence, full-load state, network id (0 when absent) and
        // true speed, and hands back a resistance that is applied to the axle.
        store.SampleControlPower(
            site.StationId,
            Pos,
            system.Config,
            behavior.Network != null,
            behavior.Network?.fullyLoaded == true,
            behavior.Network?.networkId ?? 0,
            behavior.TrueSpeed,
            Api.World.ElapsedMilliseconds,
            out float resistance);
        behavior.Resistance = resistance;
    }

    internal void RefreshDirection()
    {
        if (Api is null || Api.Side != EnumAppSide.Server || Site is not { UtilityMediumLoop: true } site ||
            GondolaCableCarModSystem.For(Api)?.MediumCircuits?.ControlDirection(site.StationId) is not { } direction)
            return;
        // The sign picks the variant: 2 gives "forward", -1 "reverse", 0 "neutral".
        string state = direction > 0 ? "forward" : direction < 0 ? "reverse" : "neutral";
        // Skipping a matching variant avoids an exchange and redraw every tick.
        if (Block.Variant["state"] == state)
            return;
        Block exact = Api.World.GetBlock(Block.CodeWithVariant("state", state));
        // Nothing changes if the block has no variant for that state.
        if (exact is null)
            return;
        Api.World.BlockAccessor.ExchangeBlock(exact.Id, Pos);
        MarkDirty(true);
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessellator)
    {
        return BEBehaviorConstructionUtility.Tessellate(this, Block, mesher, tessellator);
    }

    public override void OnBlockUnloaded()
    {
        axle?.Dispose();
        axle = null;
        base.OnBlockUnloaded();
    }

    public override void OnBlockRemoved()
    {
        axle?.Dispose();
        axle = null;
        base.OnBlockRemoved();
    }
}
