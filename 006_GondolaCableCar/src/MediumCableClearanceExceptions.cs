using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Temporarily hides the exact terrain traversed by a machine-owned Medium 1D cable corridor.
/// Every other collision cell and all other blocks revert to normal world spatial behavior.
/// </summary>
internal sealed class MediumCableClearanceExceptions
{
    /// <summary>
    /// Each collision cell maps to every structure id occupying it, since neighbouring members of
    /// the circuit may share a cell.
    /// </summary>
    private readonly Dictionary<BlockPos, HashSet<string>> parts = new();
    private readonly HashSet<BlockPos> bearings = [];
    private readonly CorridorGroundColumns ground = new();
    private readonly Dictionary<string, MediumLoopStructureRecord> utilityStations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<BlockPos>> platforms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> owners = new(StringComparer.Ordinal);

    internal MediumCableClearanceExceptions(
        MediumCablePlan plan,
        Func<MediumLoopStructureRecord, IReadOnlyDictionary<CollisionCell, Cuboidf[]>> geometry
    )
    {
        // Every member is indexed, so ids from structures outside this plan's circuit never match
        // any lookup below.
        foreach (MediumLoopStructureRecord member in plan.Circuit.Structures)
        {
            // Dictionary.Add throws on a repeated structure id, so the circuit must list each
            // member once.
            owners.Add(member.Id, member.Dimension);
            bool ceiling = MediumLoopGeometry.IsCeiling(member.Kind);
            if (MediumCeilingUtilities.Supports(member))
            {
                // Only members that carry ceiling utilities get a station record and a precomputed
                // eight-long, two-high boarding platform footprint.
                utilityStations.Add(member.Id, member);
                platforms.Add(
                    member.Id,
                    StationBoardingPlatform.GetOccupiedPositions(
                            MediumCeilingUtilities.PlatformBase(member),
                            member.Heading / 2
                        )
                        .ToHashSet()
                );
            }
            // Geometry is in cells relative to the member's origin; cells without boxes are
            // skipped so they never count as occupied.
            foreach (KeyValuePair<CollisionCell, Cuboidf[]> occupancy in geometry(member))
            {
                if (occupancy.Value.Length == 0)
                    continue;
                CollisionCell cell = occupancy.Key;
                BlockPos position = new(
                    member.X + cell.X,
                    member.Y + cell.Y,
                    member.Z + cell.Z,
                    member.Dimension
                );
                if (!parts.TryGetValue(position, out HashSet<string>? ids))
                    parts[position] = ids = new HashSet<string>(StringComparer.Ordinal);
                ids.Add(member.Id);
                // A floor-standing member whose bottom-layer box reaches its base within a small
                // tolerance rests on the block below, so that cell is kept as ground.
                if (!ceiling && cell.Y == 0 && occupancy.Value.Any(box => box.Y1 <= 0.0001f))
                    ground.Add(position.AddCopy(0, -1, 0));
                // A ceiling member whose bottom-layer box reaches the top of the cell hangs from
                // the block above, so that block becomes a bearing.
                if (
                    ceiling
                    && cell.Y == 0
                    && occupancy.Value.Any(box => box.Y2 >= 1f - 0.0001f)
                )
                    bearings.Add(position.AddCopy(0, 1, 0));
            }
        }
    }

    /// <summary>Whether the cell is an exact ground collider permitted for claim overlap.</summary>
    internal bool IsProtectedTerrain(BlockPos pos) => bearings.Contains(pos) || ground.Contains(pos);

    /// <summary>Whether a stored structure id belongs to the exact hovering dimension.</summary>
    internal bool IsOwnedStructure(string? id, int dimension) =>
        id is not null && owners.TryGetValue(id, out int owner) && owner == dimension;

    /// <summary>Whether a block currently owned by its matching utility site may be adjusted.</summary>
    internal bool IsOwnUtility(BlockPos pos, ConstructionSiteState? site) =>
        site is { UtilityMediumLoop: true, Phase: ConstructionCompletionPhase.Complete }
        && utilityStations.TryGetValue(site.StationId, out MediumLoopStructureRecord? station)
        && MediumCeilingUtilities.Owns(station, site) && (
            (site.ProfileCode == "stationplatform"
                && platforms[site.StationId].Contains(pos))
            || (site.ProfileCode == "stationcontrol"
                && ConstructionSiteGeometry.Origin(site).Equals(pos)));

    /// <summary>Whether a position belongs to the exact owned structure, independent of its rotation.</summary>
    internal bool IsOwnPart(BlockPos pos, string? structureId) =>
        structureId is not null && parts.TryGetValue(pos, out HashSet<string>? ids) && ids.Contains(structureId);
}
