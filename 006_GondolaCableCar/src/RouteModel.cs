using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Stored as a raw int on the route (RouteRecord.ValidityValue). Incomplete is 0, so a new or split
/// route is not run until it has been validated again.
/// </summary>
internal enum GondolaRouteValidity { Incomplete, Valid, Invalid }

/// <summary>
/// Kind of a node of a cable route. Stored as a raw int (RouteNodeRecord.KindValue). A station guide
/// is the entry/exit support snapped to one port of a station; a terminal is the end support of a
/// Huge Single line.
/// </summary>
internal enum GondolaNodeKind { Station, Tower, StationGuide, Terminal }

/// <summary>
/// Build style of a station or support. Stored as a raw int; Surface is 0, the default of older
/// saves. Plain towers are Surface and Diagonal (45° turned); Underground is also the ceiling-hung
/// tower kit.
/// </summary>
internal enum GondolaStructureStyle { Surface, Diagonal, Underground, Ceiling }

/// <summary>
/// Gear of a route cabin. The number is the travel sign along the ordered path (forward +1,
/// reverse -1), and neutral, 0, is the stopped gear.
/// </summary>
internal enum GondolaGearDirection { Reverse = -1, Neutral = 0, Forward = 1 }

/// <summary>
/// Status of a cable preview, sent as a raw number. The later names stand for the same states as
/// the first five.
/// </summary>
internal enum CablePreviewStatus : byte
{
    Pending = 0, Valid = 1, Blocked = 2, Collision = 3, Denied = 4,
    Checking = Pending, Planning = Pending, Ready = Valid, Accepted = Valid, Obstructed = Collision
}

/// <summary>
/// A point on the cable: position, unit tangent, yaw of the tangent (atan2(x, z)) and pitch as a
/// slope ratio.
/// </summary>
internal readonly record struct RoutePose(Vec3d Position, Vec3d Tangent, double Yaw, double Pitch);

/// <summary>
/// One route resolved into a single line: nodes in travel order, the edge between each pair, and
/// the cable distance from the first node to each node (one more entry than edges).
/// </summary>
internal sealed class OrderedRoutePath
{
    internal OrderedRoutePath(List<RouteNodeRecord> orderedNodes, List<RouteEdgeRecord> orderedEdges, List<double> cumulativeNodeDistances)
    {
        OrderedNodes = orderedNodes;
        OrderedEdges = orderedEdges;
        CumulativeNodeDistances = cumulativeNodeDistances;
    }

    internal List<RouteNodeRecord> OrderedNodes { get; }
    internal List<RouteEdgeRecord> OrderedEdges { get; }
    internal List<double> CumulativeNodeDistances { get; }
    /// <summary>Guide spans of a Huge Single line, one per edge (null where no guide applies).</summary>
    internal List<LargeSingleGuideSpan?>? LargeGuides { get; init; }
    internal double TotalLength => CumulativeNodeDistances.Count == 0 ? 0 : CumulativeNodeDistances[^1];
}

/// <summary>Which faces of the cabin shell stopped a standing player's motion (flags).</summary>
[Flags]
internal enum GondolaCabinCollisionAxis { None = 0, WallX = 1, WallZ = 2, Ceiling = 4 }

/// <summary>The part of a cabin a selection box stands for.</summary>
internal enum GondolaCabinSelectionPart
{
    Body, Storage, Seat, Lever, LeftDoor, RightDoor, Module, Plaque, SnowGear, SkiPoles, Snowshoes, ToolRack, Tool, Lantern
}

/// <summary>What the Huge Single runtime asks of the virtual transport session.</summary>
internal interface ILargeSingleTravel
{
    event Action<Guid> HouseThawed;
    bool EnsureHouseBinding(LargeSingleRouteRecord route, OrderedRoutePath path = null);
    VirtualTravelMode PrepareHouse(LargeSingleRouteRecord route, OrderedRoutePath path);
    void RefreshDormantWatch(long entity);
    void ObserveSleepingCabin(long entity);
}
