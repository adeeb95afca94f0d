/*
 * Finishes construction sites in the world for the utility, medium-loop, small-circuit and regular
 * route families, with separate registration handling for the "large-single-control" profile.
 * CanContinue picks the family from the profile code, resolves the circuit or route the site
 * belongs to and stores its id in routeId. HasInstalledBlocks, InstallBlocks, HasRegisteredRoute,
 * RegisterRoute and ConfirmOwnershipTransfer all read routeId, so CanContinue has to run first on
 * each instance. The later steps install the blocks, register the structure with its store, then
 * copy the completed snapshot into the stored record and the placed block entities.
 */
namespace GondolaCableCar;
using System; using System.Collections.Generic; using System.Linq;
using ProtoBuf; using Vintagestory.API.Common; using Vintagestory.API.Server;

internal sealed class ConstructionNativeCompletion : IConstructionCompletionEffects
{
    /// <summary>
    /// The wear state is deep-cloned, so later changes made by the caller do not reach it.
    /// Construction throws when no mod system is found for this API.
    /// </summary>
    internal ConstructionNativeCompletion(ICoreServerAPI api, IPlayer player, RollerWearState wear)
    { this.api = api; this.player = player; this.wear = wear.DeepClone(); mod = GondolaCableCarModSystem.For(api) ?? throw new InvalidOperationException("Gondola mod is unavailable."); blocks = new(api, mod.Config); }
    public bool CanContinue(ConstructionSiteState state)
    {
        // Large single kinds are refused here because Create hands them to
        // LargeSingleNativeCompletion instead.
        if (LargeSingleConstructionAssembly.TryKind(state.ProfileCode, out _)) return false;
        // Utility sites take the small flag from their own state. Otherwise only non-medium
        // profiles whose profile entry is marked Small count as small.
        bool utility = ConstructionUtilities.IsUtility(state.ProfileCode), medium = MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode), small = utility ? state.UtilitySmallStation : !medium && ConstructionProfiles.All[state.ProfileCode].Small;
        // Until the site has a station id, the planned previous station is the anchor used to find
        // an existing circuit or route.
        string anchor = string.IsNullOrEmpty(state.StationId) ? state.PlannedPreviousId : state.StationId;
        if (utility)
        {
            // For utility sites, the owner check also supplies routeId through its out parameter.
            if (!ConstructionUtilityPlacement.OwnerAvailable(api.World, state, player, out routeId)) return false;
        }
        else if (medium)
        {
            if (mod.MediumCircuits?.Writable != true) return false;
            MediumCircuitRecord? siteCircuit = mod.MediumCircuits.FindStructure(state.SiteId), anchorCircuit = mod.MediumCircuits.FindStructure(anchor);
            // If the site names a station that belongs to no circuit, there is nothing to join, so
            // continuation is refused.
            if (!string.IsNullOrEmpty(state.StationId) && anchorCircuit == null) return false;
            // The circuit already holding the site wins, then the anchor's circuit. Only when
            // neither exists is a new id built, so site "s1" gives "medium-loop-s1".
            routeId = (siteCircuit ?? anchorCircuit)?.CircuitId ?? "medium-loop-" + state.SiteId;
        }
        else if (small)
        {
            if (mod.SmallCircuits?.Writable != true) return false;
            SmallCircuitRecord? siteCircuit = mod.SmallCircuits.FindStructure(state.SiteId), anchorCircuit = mod.SmallCircuits.FindStructure(anchor);
            // This follows the medium rule with fallback "s1:route". It also refuses while the
            // small placement holds a lock on the resolved route.
            if (!string.IsNullOrEmpty(state.StationId) && anchorCircuit == null) return false; routeId = (siteCircuit ?? anchorCircuit)?.CircuitId ?? state.SiteId + ":route"; if (mod.SmallPlacement?.IsLocked(routeId) == true) return false;
        }
        else
        {
            if (mod.RouteManager == null) return false;
            RouteRecord? siteRoute = mod.RouteManager.GetRouteForNode("", state.SiteId), anchorRoute = mod.RouteManager.GetRouteForNode("", anchor);
            if (!string.IsNullOrEmpty(state.StationId) && anchorRoute == null) return false; routeId = (siteRoute ?? anchorRoute)?.RouteId ?? state.SiteId + ":route";
        }
        // The player must be in the site's dimension. Every layout cell must sit in a loaded chunk
        // and allow the player to build or break there.
        if (VirtualTransportInteractionLocks.IsRouteLocked(api.World, small, routeId) || player.Entity.Pos.Dimension != state.Dimension || blocks.Layout(state).Any(c => api.World.BlockAccessor.GetChunkAtBlockPos(c.Position) == null || !api.World.Claims.TryAccess(player, c.Position, EnumBlockAccessFlags.BuildOrBreak))) return false;
        // A site already installing whose blocks are present is resumed without checking
        // installability again.
        if (state.Phase >= ConstructionCompletionPhase.InstallingBlocks && HasInstalledBlocks(state)) return true;
        // The check runs on a deep copy, so beginning completion on an Idle site only to test it
        // leaves the caller's state unchanged.
        var candidate = ProtoBuf.Serializer.DeepClone(state); if (candidate.Phase == ConstructionCompletionPhase.Idle && !candidate.TryBeginCompletion(candidate.Revision, candidate.SiteId + ":completion")) return false;
        return blocks.CanInstall(candidate, routeId, player);
    }
    public bool HasInstalledBlocks(ConstructionSiteState state) => blocks.HasInstalled(state, routeId);
    public bool InstallBlocks(ConstructionSiteState state) => blocks.Install(state, routeId, player, wear);
    public bool HasRegisteredRoute(ConstructionSiteState state)
    {
        if (state.ProfileCode == "large-single-control") { LargeSingleRouteStore? store = mod.LargeWorld?.Store; return store != null && LargeSingleControlStore.Has(store, state); }
        if (ConstructionUtilities.IsUtility(state.ProfileCode)) return HasInstalledBlocks(state);
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode))
        {
            MediumCircuitRecord? circuit = mod.MediumCircuits?.FindStructure(state.SiteId);
            MediumLoopStructureRecord? structure = circuit?.Structures.FirstOrDefault(s => s.Id == state.SiteId);
            // The circuit must be the one CanContinue resolved. The structure must carry this
            // site's completion operation id and pass validation.
            if (circuit?.CircuitId != routeId || structure?.Construction?.CompletionOperationId != state.CompletionOperationId || !BlockEntityMediumLoopStructure.Valid(structure)) return false;
            // A site attached to a station needs both a left and a right built-in cable from that
            // station to the site, each with zero paid spools.
            if (!string.IsNullOrEmpty(state.StationId) && new[] { "left", "right" }.Any(lane => !circuit.Cables.Any(c => c.Id == "builtin-" + state.SiteId + "-" + lane && c.BuiltIn && c.PaidSpools == 0 && c.StructureA == state.StationId && c.StructureB == state.SiteId))) return false;
            // A passing check also captures the circuit owner's save, so calling it has a side
            // effect.
            mod.MediumCircuits!.CaptureTransportOwnerSave(); return true;
        }
        bool small = ConstructionProfiles.All[state.ProfileCode].Small;
        if (small)
        {
            SmallCircuitRecord? circuit = mod.SmallCircuits?.FindStructure(state.SiteId);
            if (circuit?.CircuitId != routeId || !SmallConstructionRegistration.Owns(circuit.Structures.FirstOrDefault(s => s.Id == state.SiteId), state)) return false;
            // The lane rule matches the medium case, but small cable ids use the
            // "built-in:site:lane" form.
            if (!string.IsNullOrEmpty(state.StationId) && new[] { "left", "right" }.Any(lane => !circuit.Cables.Any(c => c.Id == "built-in:" + state.SiteId + ":" + lane && c.BuiltIn && c.PaidSpools == 0 && c.StructureA == state.StationId && c.StructureB == state.SiteId))) return false;
            mod.SmallCircuits!.CaptureTransportOwnerSave();
        }
        else
        {
            RouteRecord? route = mod.RouteManager?.GetRouteForNode("", state.SiteId);
            if (route?.RouteId != routeId || !ConstructionRegistration.Owns(route.FindNode(state.SiteId), state)) return false;
            // Regular routes need a built-in edge that joins the site and its station.
            if (!string.IsNullOrEmpty(state.StationId) && !route.Edges.Any(e => e.BuiltIn && e.Matches(state.SiteId, state.StationId))) return false;
            mod.RouteManager!.CaptureTransportOwnerSave();
        } return true;
    }
    public bool RegisterRoute(ConstructionSiteState state)
    {
        if (state.ProfileCode == "large-single-control") { LargeSingleRouteStore? store = mod.LargeWorld?.Store; return HasInstalledBlocks(state) && store != null && LargeSingleControlStore.Register(store, state); }
        // Utility sites have no route store, so registration counts as done once their blocks are
        // installed.
        if (ConstructionUtilities.IsUtility(state.ProfileCode)) return HasInstalledBlocks(state);
        var controller = api.World.BlockAccessor.GetBlockEntity(ConstructionSiteGeometry.Controller(state));
        // Roller wear comes from the controller block entity when it provides some, and otherwise
        // from the clone taken at construction.
        var controllerWear = controller == null ? wear : GondolaRollerWear.State(controller) ?? wear;
        // Medium structures prefer the wear held on the controller's structure record.
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode)) return mod.MediumCircuits?.TryRegisterConstruction(state, (controller as BlockEntityMediumLoopStructure)?.Structure?.RollerWear ?? controllerWear, out _, out _) == true;
        if (!ConstructionProfiles.All[state.ProfileCode].Small) return mod.RouteManager?.TryRegisterFinishedConstruction(player, state, controllerWear, out _) == true;
        return mod.SmallCircuits?.TryRegisterFinishedConstruction(state, controllerWear, out _) == true;
    }
    public bool ConfirmOwnershipTransfer(ConstructionSiteState state)
    {
        // Ownership moves only when the blocks are installed, the route is registered and a
        // completed snapshot exists.
        if (!HasInstalledBlocks(state) || !HasRegisteredRoute(state)) return false; var completed = ConstructionCompletion.CompletedSnapshot(state); if (completed == null) return false;
        if (ConstructionUtilities.IsUtility(state.ProfileCode))
        {
            foreach (var cell in blocks.Layout(state))
                BEBehaviorConstructionUtility.Of(api.World.BlockAccessor.GetBlockEntity(cell.Position)).Install(completed); return HasInstalledBlocks(state);
        }
        if (MediumLoopConstructionProfiles.ByCode.ContainsKey(state.ProfileCode))
        {
            MediumCircuitRecord circuit = mod.MediumCircuits!.FindStructure(state.SiteId)!;
            MediumLoopStructureRecord structure = circuit.Structures.Single(s => s.Id == state.SiteId);
            // A record that is already Complete is left as it is, so repeated calls do not raise
            // the revision again.
            if (structure.Construction?.Phase != ConstructionCompletionPhase.Complete)
            {
                // The expected revision is read before the increment, and TryReplace accepts the
                // circuit only if the store still holds that revision. For example, a stored 7
                // becomes 8 only if no other write came first.
                long expected = circuit.Revision; structure.Construction = ProtoBuf.Serializer.DeepClone(completed); circuit.Revision++;
                if (!mod.MediumCircuits.TryReplace(new Dictionary<string, long> { [routeId] = expected }, [circuit], out _)) return false;
            }
            foreach (var cell in blocks.Layout(state))
            {
                // Every layout cell must hold a medium block entity owned by this site. The first
                // one that does not ends the transfer with false.
                if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is not BlockEntityMediumLoopStructure entity || !ConstructionFinishedBlocks.OwnsInstalledEntity(entity, state)) return false;
                entity.Configure(routeId, structure);
            }
            // Both checks run again so the result reflects the stored record and the placed
            // entities after the writes.
            return HasInstalledBlocks(state) && HasRegisteredRoute(state);
        }
        if (ConstructionProfiles.All[state.ProfileCode].Small)
        {
            // Small structures are changed in place and saved without a revision check.
            var circuit = mod.SmallCircuits!.FindStructure(state.SiteId)!; var structure = circuit.Structures.Single(s => s.Id == state.SiteId); structure.Construction = ProtoBuf.Serializer.DeepClone(completed); mod.SmallCircuits.CaptureTransportOwnerSave();
            foreach (var cell in blocks.Layout(state)) { if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is not BlockEntitySmallStructure entity || !SmallConstructionRegistration.Owns(entity.Structure, state)) return false; entity.CompleteConstructionOwner(routeId, completed); }
        }
        else { var node = mod.RouteManager!.GetNode(routeId, state.SiteId)!; node.Construction = ProtoBuf.Serializer.DeepClone(completed); mod.RouteManager.CaptureTransportOwnerSave();
            // The controller's cable node is moved onto the route and receives the snapshot. Power
            // ports in the layout are then reassigned to the same route.
            if (api.World.BlockAccessor.GetBlockEntity(ConstructionSiteGeometry.Controller(state)) is not BlockEntityCableNode owner || !ConstructionRegistration.Owns(node, state)) return false; owner.ReassignRoute(routeId); owner.InstallConstruction(completed);
            foreach (var cell in blocks.Layout(state)) if (api.World.BlockAccessor.GetBlockEntity(cell.Position) is BlockEntityStationPowerPort port) port.ReassignRoute(routeId); } return HasInstalledBlocks(state) && HasRegisteredRoute(state);
    }
    internal static IConstructionCompletionEffects Create(ICoreServerAPI api, IPlayer player, ConstructionSiteState site, RollerWearState wear)
        => LargeSingleConstructionAssembly.TryKind(site.ProfileCode, out _) ? new LargeSingleNativeCompletion(api, player, wear) : new ConstructionNativeCompletion(api, player, wear);
    /// <summary>
    /// routeId starts empty, and each CanContinue call that reaches a family branch overwrites it.
    /// </summary>
    readonly ICoreServerAPI api; readonly GondolaCableCarModSystem mod; readonly IPlayer player; readonly RollerWearState wear; readonly ConstructionFinishedBlocks blocks; string routeId = string.Empty;
}
