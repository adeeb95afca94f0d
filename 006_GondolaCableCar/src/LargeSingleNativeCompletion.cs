/*
 * Implements the completion steps that turn a large-station construction site into a registered
 * route. CanContinue resolves the route id from the world and keeps it in a field that the
 * install, register and confirm steps then read. ConfirmOwnershipTransfer requires installed
 * blocks and a registered route, then completes the site in the world. It checks that every layout
 * cell holds a block entity owned by this site, and configures the controller with the route, a
 * completed snapshot and the wear.
 */
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal sealed class LargeSingleNativeCompletion : IConstructionCompletionEffects
{
    private readonly ICoreServerAPI api;
    private readonly IPlayer player;
    private readonly RollerWearState wear;
    private readonly ConstructionFinishedBlocks blocks;
    private readonly LargeSingleWorld world;
    private string routeId = string.Empty;
    internal LargeSingleNativeCompletion(ICoreServerAPI api, IPlayer player, RollerWearState wear)
    {
        this.api = api; this.player = player; this.wear = wear.DeepClone();
        GondolaCableCarModSystem system = GondolaCableCarModSystem.For(api);
        world = system.LargeWorld;
        blocks = new ConstructionFinishedBlocks(api, system.Config);
    }
    public bool CanContinue(ConstructionSiteState site)
    {
        // Fails when the world is not writable, the profile is not a large-single kind, the
        // completion data is invalid, a refund exists, or the player is in a different dimension
        // from the site.
        if (world?.Writable != true || !LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out LargeSingleStructureKind kind) || !CompletedConstructionData.Valid(site) || site.Refund is not null || player.Entity.Pos.Dimension != site.Dimension) return false;
        routeId = world.RouteFor(site);
        ConstructionSiteState candidate;
        // A missing persisted owner never mints a new route.
        if (routeId.Length == 0) return false;
        // An entry may only continue once its node is already registered.
        if (kind == LargeSingleStructureKind.Entry)
        {
            // The entry's station id must resolve to a node that is already a roofed station in
            // the stored routes.
            LargeSingleRouteRecord current = world.Store.FindNode(site.StationId);
            LargeSingleNode node = current?.Nodes.SingleOrDefault(n => n.Id == site.StationId);
            if (node is not { Kind: LargeSingleStructureKind.RoofedStation }) return false;
        }
        // Completion is attempted on a serialized copy, so this check leaves the given site
        // unchanged.
        candidate = Serializer.DeepClone(site);
        // A candidate copy must be able to begin completion before the checks below.
        if (candidate.Phase == ConstructionCompletionPhase.Candidate && !candidate.TryBeginCompletion(candidate.Revision, candidate.SiteId + ":completion")) return false;
        // Both the world registration and the block installation must be possible for the same
        // candidate and route.
        return world.CanRegister(candidate, routeId, wear) && blocks.CanInstall(candidate, routeId, player);
    }
    public bool HasInstalledBlocks(ConstructionSiteState site) => blocks.HasInstalled(site, routeId);
    public bool InstallBlocks(ConstructionSiteState site) => blocks.Install(site, routeId, player, wear);
    public bool HasRegisteredRoute(ConstructionSiteState site) => world?.HasRegistered(site, routeId) ?? false;
    // Wear saved on an installed controller takes precedence over the wear given at start.
    public bool RegisterRoute(ConstructionSiteState site)
        => world?.Register(site, routeId, (api.World.BlockAccessor.GetBlockEntity(ConstructionSiteGeometry.Controller(site)) as BlockEntityLargeSingleStructure)?.Construction is { } durable ? ConstructionWear.Read(durable) : wear) == true;
    public bool ConfirmOwnershipTransfer(ConstructionSiteState site)
    {
        // World completion runs only after the installed blocks and the registered route are both
        // confirmed.
        if (!HasInstalledBlocks(site) || !HasRegisteredRoute(site) || !world.Complete(site, routeId)) return false;
        ConstructionSiteState durable = ConstructionCompletion.CompletedSnapshot(site);
        if (durable is null) return false;
        foreach (ConstructionFinishedCell cell in blocks.Layout(site))
        {
            // Any layout cell without a structure block entity owned by this site ends the
            // transfer with false.
            if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is not BlockEntityLargeSingleStructure being || being.Owner?.Owns(site) != true) return false;
            // Only the controller is configured with the route and the completed snapshot.
            if (being.IsController) being.Configure(routeId, durable, wear);
        }
        // Both checks are repeated after configuration, so the result reflects the state after
        // Configure ran.
        return HasInstalledBlocks(site) && HasRegisteredRoute(site);
    }
}
