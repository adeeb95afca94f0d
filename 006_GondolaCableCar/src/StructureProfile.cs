/*
 * Chooses the footprint, height, cable anchor height, block code prefix, shape and placement mode
 * of a node's multiblock, and derives a style and quarter-turn count from a kit or plan path and a
 * placement yaw. PlacementForKit falls back to FromKitPath for non-tower kits, and the style it
 * returns is what Resolve takes together with the node kind.
 */
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

readonly record struct StructureProfile(int HalfWidth, int HalfLength, int Height, double CableAnchorOffset, string MasterPrefix, string ShapeName, StructurePlacementMode PlacementMode) {
    /// <summary>
    /// Diagonal towers are matched first. Under the underground style only stations and guides get
    /// underground sizes; any other kind falls back to the ceiling tower profile. Only the surface
    /// branch reads config, and it puts the anchor 1.25 below the top for stations and guides and 2
    /// below for towers.
    /// </summary>
    internal static StructureProfile Resolve(GondolaNodeKind kind, GondolaStructureStyle style, GondolaCableCarConfig config) => kind == GondolaNodeKind.Tower && style == GondolaStructureStyle.Diagonal
        ? new(4, 4, config.TowerHeight, config.TowerHeight - 2, "towerdiagonal-", "towerlarge", StructurePlacementMode.Any)
        : style == GondolaStructureStyle.Ceiling
            ? kind == GondolaNodeKind.Station ? new(1, 0, 1, .75, "stationceiling-", "stationceilinglarge", StructurePlacementMode.Ceiling) : new(1, 0, 1, .75, "towerceiling-", "towerceilinglarge", StructurePlacementMode.Ceiling)
            : style == GondolaStructureStyle.Underground
                ? kind switch {
                    GondolaNodeKind.Station => new(3, 3, 7, 6.75, "stationunderground-", "stationundergroundlarge", StructurePlacementMode.Floor),
                    GondolaNodeKind.StationGuide => new(3, 0, 7, 6.75, "stationguideunderground-", "stationguideundergroundlarge", StructurePlacementMode.Floor),
                    _ => new(1, 0, 1, .75, "towerceiling-", "towerceilinglarge", StructurePlacementMode.Ceiling)
                } : kind switch {
                    GondolaNodeKind.Station => new(config.StationHalfWidth, config.StationHalfLength, config.StationHeight, config.StationHeight - 1.25, "station-", "stationlarge", StructurePlacementMode.Any),
                    GondolaNodeKind.StationGuide => new(config.StationGuideHalfWidth, config.StationGuideHalfLength, config.StationGuideHeight, config.StationGuideHeight - 1.25, "stationguide-", "stationguidelarge", StructurePlacementMode.Any),
                    _ => new(config.TowerHalfWidth, config.TowerHalfLength, config.TowerHeight, config.TowerHeight - 2, "tower-", "towerlarge", StructurePlacementMode.Any)
                };
    /// <summary>
    /// A path holding tower-ceiling falls through to Underground, which Resolve maps to the ceiling
    /// tower profile when the kind is a tower.
    /// </summary>
    internal static GondolaStructureStyle FromKitPath(string path) => path switch {
        "kit-tower-diagonal" => GondolaStructureStyle.Diagonal,
        _ when path.Contains("station-ceiling", StringComparison.Ordinal) => GondolaStructureStyle.Ceiling,
        _ when !path.Contains("underground", StringComparison.Ordinal) && !path.Contains("tower-ceiling", StringComparison.Ordinal) => GondolaStructureStyle.Surface,
        _ => GondolaStructureStyle.Underground
    };
    internal static (GondolaStructureStyle style, int turns) PlacementForKit(string path, float yaw) {
        if (path.StartsWith("plan-", StringComparison.Ordinal)) path = "kit-" + path[5..];
        // Yaw snaps to eighths of a turn, with even slots Surface and odd slots Diagonal. Yaw π/4
        // gives slot 1, so Diagonal with (1 + 1) % 4 = 2 turns. Yaw -π/4 rounds to -1 and wraps to
        // slot 7, so (4 + 1) % 4 = 1 turn.
        if (path is "kit-tower" or "kit-tower-diagonal") { int slot = GameMath.Mod((int)Math.Round(yaw / (Math.PI / 4)), 8); return ((slot % 2 == 0 ? GondolaStructureStyle.Surface : GondolaStructureStyle.Diagonal), ((slot + 1) / 2 + (slot % 2 is 1 ? 1 : 0)) % 4); }
        return (FromKitPath(path), GondolaUtil.CardinalQuarterTurns(yaw));
    }
    /// <summary>
    /// Mod wraps any count, so -1 selects NORTH.
    /// </summary>
    internal static BlockFacing HorizontalPowerFace(int quarterTurns) => new[] { BlockFacing.EAST, BlockFacing.SOUTH, BlockFacing.WEST, BlockFacing.NORTH }[GameMath.Mod(quarterTurns, 4)];
}
