/*
 * The nearest station add-on target for an actor is chosen from three sources: ceiling-mounted
 * small track platforms, large route stations and, on request, medium loop utility stations. Each
 * candidate must share the actor's dimension, lie within 16 blocks and be backed by a live block
 * entity. A later candidate wins only when it is strictly closer, and it clears the fields set by
 * earlier sources, so at most one of Small, Large or Medium is set. Holding a ceiling station
 * control kit changes which stations qualify. The client reuses each actor's result for 100 ms.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class StationAddonSelection
{
    /// <summary>
    /// Results are keyed per actor; the table does not keep an actor alive.
    /// </summary>
    private static readonly ConditionalWeakTable<EntityAgent, Result> cache = new();

    /// <summary>
    /// The same Result instance is mutated and returned on every call, so a caller holding an
    /// earlier result sees it change.
    /// </summary>
    internal sealed class Result
    {
        internal (SmallCircuitRecord, SmallStructureRecord)? Small;
        internal (RouteRecord, RouteNodeRecord)? Large;
        internal MediumLoopStructureRecord? Medium;
        internal bool IncludeMedium;
        /// <summary>
        /// Until holds the world's elapsed milliseconds after which the client recomputes.
        /// </summary>
        internal long Until;
        internal bool Control;
    }

    internal static Result Find(
        EntityAgent actor, bool? controlOverride = null,
        bool includeMedium = false)
    {
        Result cached = cache.GetOrCreateValue(actor);
        bool control = controlOverride ??
            actor.RightHandItemSlot?.Itemstack?.Collectible is
                ItemCeilingStationControlKit;
        long now = actor.World.ElapsedMilliseconds;
        // The server always recomputes. The client reuses the cache only while it is unexpired and
        // was built for the same control flag and medium option.
        if (actor.World.Side == EnumAppSide.Client &&
            cached.Until > now && cached.Control == control &&
            cached.IncludeMedium == includeMedium)
        {
            return cached;
        }
        // The fields are cleared before searching, so a stale hit cannot survive when nothing
        // qualifies now.
        cached.Small = null;
        cached.Large = null;
        cached.Medium = null;
        cached.IncludeMedium = includeMedium;
        cached.Control = control;
        cached.Until = now + 100;
        GondolaCableCarModSystem? system =
            GondolaCableCarModSystem.For(actor.World);
        if (system is null) return cached;

        const double maxDistance = 16;
        // Squared distances are compared against 16² = 256. Because the checks use >=, a candidate
        // exactly 16 blocks away is rejected, and a tie keeps the earlier one.
        double bestDistanceSq = maxDistance * maxDistance;
        // The server reads its own records, while the client reads its synced copies.
        System.Collections.Generic.IEnumerable<SmallCircuitRecord>? small =
            actor.World.Side == EnumAppSide.Server
                ? system.SmallCircuits?.Records
                : system.ClientSmallCircuits.Records;
        if (small is not null)
        {
            foreach (SmallCircuitRecord circuit in small)
            foreach (SmallStructureRecord structure in circuit.Structures)
            {
                if (structure.Kind != SmallStructureKind.TrackPlatform ||
                    !structure.CeilingMounted ||
                    structure.Dimension != actor.Pos.Dimension)
                {
                    continue;
                }
                double distanceSq = SmallCeilingAddons.PlatformBase(structure)
                    .ToVec3d().SquareDistanceTo(actor.Pos.XYZ);
                if (distanceSq >= bestDistanceSq) continue;
                // The block-entity lookup runs after the cheaper distance check and rejects
                // records whose structure is no longer in the world.
                if (actor.World.BlockAccessor.GetBlockEntity(
                        new BlockPos(structure.X, structure.Y,
                            structure.Z, structure.Dimension))
                    is not BlockEntitySmallStructure) continue;
                bestDistanceSq = distanceSq;
                cached.Small = (circuit, structure);
            }
        }
        System.Collections.Generic.IEnumerable<RouteRecord>? routes =
            actor.World.Side == EnumAppSide.Server
                ? system.RouteManager?.Routes
                : system.ClientRoutes.Routes.Values;
        if (routes is not null)
        {
            foreach (RouteRecord route in routes)
            foreach (RouteNodeRecord station in route.Nodes)
            {
                if (station.Dimension != actor.Pos.Dimension) continue;
                // With a control kit, stations that CeilingStationControl supports are chosen;
                // otherwise, stations that can take a boarding platform.
                bool matchesSide = control
                    ? CeilingStationControl.Supports(station)
                    : StationBoardingPlatform.Supports(station);
                if (!matchesSide) continue;
                // Distance is measured from the platform base. For a ceiling station whose node is
                // at Y = 100, that means Y = 94.
                double distanceSq = StationBoardingPlatform.GetBasePosition(station)
                    .ToVec3d().SquareDistanceTo(actor.Pos.XYZ);
                if (distanceSq >= bestDistanceSq) continue;
                if (StationBoardingPlatform.FindStationController(actor.World, station)
                    is null) continue;
                bestDistanceSq = distanceSq;
                cached.Small = null;
                cached.Large = (route, station);
            }
        }
        if (includeMedium)
        {
            System.Collections.Generic.IEnumerable<MediumLoopStructureRecord>? mediumRecords =
                actor.World.Side == EnumAppSide.Server
                    ? system.MediumCircuits?.UtilityStations()
                    : system.ClientMediumCircuits?.Circuits.Values
                        .SelectMany(c => c.Structures)
                        .Where(MediumCeilingUtilities.Supports);
            if (mediumRecords is not null)
            {
                foreach (MediumLoopStructureRecord medium in mediumRecords)
                {
                    if (medium.Dimension != actor.Pos.Dimension) continue;
                    // Without a control kit, only ceiling stations count; with one, every record
                    // the source yields is considered.
                    if (!control && medium.Kind !=
                        MediumLoopStructureKind.CeilingStation) continue;
                    BlockPos footprint = MediumCeilingUtilities
                        .PlatformBase(medium);
                    double distanceSq = new Vec3d(footprint.X,
                        footprint.Y, footprint.Z).SquareDistanceTo(actor.Pos.XYZ);
                    if (distanceSq >= bestDistanceSq) continue;
                    BlockEntityMediumLoopStructure? entity =
                        actor.World.BlockAccessor.GetBlockEntity(
                            new BlockPos(medium.X, medium.Y,
                                medium.Z, medium.Dimension)) as
                            BlockEntityMediumLoopStructure;
                    // Only the master entity counts, so a record whose master position holds a
                    // non-master block is skipped.
                    if (entity is null || !entity.IsMaster) continue;
                    bestDistanceSq = distanceSq;
                    cached.Small = null;
                    cached.Large = null;
                    cached.Medium = medium;
                }
            }
        }
        return cached;
    }
}
