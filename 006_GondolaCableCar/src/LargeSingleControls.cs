/*
 * Ties Large control sites to their stations. A protobuf record stores a control's site id,
 * operation and position, and matches a site only when all five agree. Allowed control positions
 * come from the design's control snaps, rotated by the station heading and placed at its origin;
 * stations with odd headings get none. The helpers use those positions to check site ownership and
 * stored records. They also build a new control site at the snap nearest a target, resolve which
 * station the planner is aiming at, and confirm that the owning station is complete, loaded and
 * buildable.
 */
using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

[ProtoContract]
internal sealed class LargeSingleControlRecord
{
    /// <summary>
    /// Protobuf reads stored fields by these numbers, so renumbering would read old data into the
    /// wrong members.
    /// </summary>
    [ProtoMember(1)] public string Id { get; set; } = string.Empty;
    [ProtoMember(2)] public string Operation { get; set; } = string.Empty;
    [ProtoMember(3)] public int X { get; set; }
    [ProtoMember(4)] public int Y { get; set; }
    [ProtoMember(5)] public int Z { get; set; }

    internal bool Owns(ConstructionSiteState site)
    {
        // A site rebuilt at the same spot with a new completion operation no longer matches.
        return Id == site.SiteId && Operation == site.CompletionOperationId &&
            X == site.X && Y == site.Y && Z == site.Z;
    }
}

internal static class LargeSingleControls
{
    internal const string ProfileCode = "large-single-control";
    internal const string BlockPrefix = "large-single-control-";

    internal static int Capacity => LargeSingleStructureDesign.ControlSnaps.Count;

    internal static BlockPos[] Positions(LargeSingleNode station)
    {
        // Odd headings yield no positions, so Owns and ValidRecord fail and Create throws.
        if (station.Kind != LargeSingleStructureKind.Station || station.Heading % 2 != 0)
        {
            return [];
        }
        // Each snap is taken at height 1 with X and Z truncated to integers, rotated by heading,
        // then offset by the station origin.
        return LargeSingleStructureDesign.ControlSnaps
            .Select(point => LargeSingleSiteGeometry.World(
                LargeSingleSiteGeometry.Rotate(new CollisionCell((int)point.X, 1, (int)point.Z), station.Heading),
                station.Origin))
            .ToArray();
    }

    internal static bool Owns(LargeSingleNode station, ConstructionSiteState site)
    {
        // Besides the matching ids and coordinates, the site must be a Large-side station utility
        // that is neither small nor medium, placed at one of the station's snaps.
        return site.ProfileCode == ProfileCode && station.Kind == LargeSingleStructureKind.Station &&
            site.StationId == station.Id && site.Dimension == station.Dimension &&
            site.Heading == station.Heading && site.UtilityStationX == station.X &&
            site.UtilityStationY == station.Y && site.UtilityStationZ == station.Z &&
            !site.UtilitySmallStation && !site.UtilityMediumLoop && site.StationSide == ConnectorSize.Large &&
            Positions(station).Contains(ConstructionSiteGeometry.Origin(site));
    }

    internal static bool ValidRecord(LargeSingleNode station, LargeSingleControlRecord control)
    {
        // Ids and operations must be non-blank and at most 128 characters, and the position is
        // checked in the station's dimension.
        return control is not null && !string.IsNullOrWhiteSpace(control.Id) &&
            control.Id.Length <= 128 && !string.IsNullOrWhiteSpace(control.Operation) &&
            control.Operation.Length <= 128 &&
            Positions(station).Contains(new(control.X, control.Y, control.Z, station.Dimension));
    }

    /// <summary>
    /// Three parts are needed: one iron axle, one plank part and one copper rod.
    /// </summary>
    internal static readonly ConstructionProfile Profile = new(
        ProfileCode, false, false, "",
        new ConstructionIngredient(ConstructionMaterial.Axle, 0, ConstructionMetals.Iron),
        [new("control-axle", ConstructionMaterial.Axle,
            [new ConstructionIngredient(ConstructionMaterial.Axle, 1, ConstructionMetals.Iron)], null),
         new("control-body", ConstructionMaterial.Planks,
            [new ConstructionIngredient(ConstructionMaterial.Planks, 1, ConstructionMetals.Iron)], null),
         new("control", ConstructionMaterial.Rod,
            [new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Copper)], null)],
        true, 1, ConstructionOutput.Structure);

    internal static ConstructionSiteState Create(LargeSingleNode station, BlockPos target, string id)
    {
        // Picks the snap with the smallest squared distance to the target; for snaps 4 and 9 away,
        // the first wins. With no snaps MinBy yields null and this throws.
        var origin = Positions(station).MinBy(point =>
                point.ToVec3d().SquareDistanceTo(target.ToVec3d())) ??
            throw new ArgumentException("A Large control requires a Large station.");
        var state = ConstructionSiteState.Create(Profile, id);
        state.MediumStyleValue = 0;
        state.StationId = station.Id;
        state.Heading = station.Heading;
        state.UtilityStationX = station.X;
        state.UtilityStationY = station.Y;
        state.UtilityStationZ = station.Z;
        state.X = origin.X;
        state.Y = origin.Y;
        state.Z = origin.Z;
        state.Dimension = station.Dimension;
        return state;
    }

    internal static ConstructionSiteState Resolve(EntityAgent actor, BlockPos target)
    {
        if (!LargeSingleAvailability.Planner || actor is not EntityPlayer { Player: { } player })
        {
            return null;
        }
        var mod = GondolaCableCarModSystem.For(actor.World);
        // The selected site wins over the planner node; a looked-at Large structure with an owner
        // overrides both.
        var active = ConstructionPlanning.Selected(actor)?.SiteId ??
            GondolaUtil.ReadPlannerSelection(actor).NodeId;
        var looked = player.CurrentBlockSelection?.Position;
        if (looked is { } controller)
        {
            var block = actor.World.BlockAccessor.GetBlockEntity(controller);
            if (block is BlockEntityLargeSingleStructure structure && structure.Owner is { } owner)
            {
                active = owner.SiteId;
            }
            else if (block is BlockEntitySmallStructure or BlockEntityCableNode or
                BlockEntityMediumLoopStructure)
            {
                return null;
            }
        }
        if (string.IsNullOrEmpty(active))
        {
            return null;
        }
        // The server reads the authoritative store and the client reads its copy of the plans.
        var route = actor.World.Side == EnumAppSide.Server
            ? mod?.LargeWorld?.Store?.FindNode(active)
            : mod?.ClientLargePlans?.FindNode(active);
        var station = route?.Nodes.SingleOrDefault(node => node.Id == active);
        // An entry resolves to the station it belongs to.
        if (station?.Kind == LargeSingleStructureKind.Entry)
        {
            station = route.Nodes.SingleOrDefault(node => node.Id == station.StationId);
        }
        if (station?.Kind != LargeSingleStructureKind.Station ||
            station.Dimension != actor.Pos.Dimension)
        {
            return null;
        }
        return Create(station, target, Guid.NewGuid().ToString("N"));
    }

    internal static bool OwnerAvailable(IWorldAccessor world, ConstructionSiteState site,
        IPlayer player, out string routeId)
    {
        routeId = string.Empty;
        var mod = GondolaCableCarModSystem.For(world);
        var route = mod?.LargeWorld?.Store?.FindNode(site.StationId);
        var station = route?.Nodes.SingleOrDefault(node => node.Id == site.StationId);
        var owner = station?.Construction;
        // The owning station must be complete with no refund, own this site and have no pending
        // return.
        if (owner is not { Phase: ConstructionCompletionPhase.Complete, Refund: null } ||
            !Owns(station, site) || mod!.ConstructionSites?.HasReturn(station!.Id) == true)
        {
            return false;
        }
        var controller = ConstructionSiteGeometry.Controller(owner);
        // The station's controller must be loaded, hold a structure whose owner matches, and grant
        // the player build access.
        if (world.BlockAccessor.GetChunkAtBlockPos(controller) is null ||
            world.BlockAccessor.GetBlockEntity(controller) is not BlockEntityLargeSingleStructure
                { Owner: { } actual } ||
            !actual.Owns(owner) || !world.Claims.TryAccess(player, controller, EnumBlockAccessFlags.BuildOrBreak))
        {
            return false;
        }
        // routeId stays empty on every false return.
        routeId = route!.Id;
        return true;
    }
}
