namespace GondolaCableCar;

/// <summary>
/// What a construction profile builds.
/// </summary>
internal enum ConstructionOutput { Structure, Cabin }

internal enum CabinConstructionSize { Small, Medium, Huge }

/// <summary>
/// Rod metals an ingredient accepts. Flags, so a cabin rod can take iron or copper.
/// </summary>
[Flags]
internal enum ConstructionMetals { None = 0, Iron = 1, Copper = 2, Structural = 4, Any = Iron | Copper | Structural }

/// <summary>
/// Completion of a construction site, in order: the phases fall through one by one
/// (ConstructionCompletion), and code compares them with &lt; and &gt;=. The later names are the
/// other names the files read the same phases under: a site being paid for is in the first phase (None),
/// which the files also call Building, External and Ghost.
/// </summary>
public enum ConstructionCompletionPhase
{
    None, Prepared, BlocksInstalled, RouteRegistered, Complete,
    Building = None, External = None, Idle = None, Pending = None, Preconstruction = None, Preliminary = None,
    Incomplete = Building, InProgress = Building, InstallingBlocks = Prepared,
    Finalizing = Prepared, Returning = RouteRegistered, Committed = BlocksInstalled, Intact = Complete,
    Ghost = None, Collecting = Building, Candidate = Building, Working = Building, CarrierBlocksCreated = Prepared,
    Built = BlocksInstalled, Phase3 = Prepared, Completed = BlocksInstalled
}

/// <summary>
/// Refund of a site, in order; a refund only ever moves to the next phase (ConstructionSiteState,
/// ConstructionRefund.Resume: Prepared, Delivered, Complete). A new refund still holds its item
/// batch (Batched); once delivered, the site's blocks are removed (Eligible, Retained,
/// PrepareRemoval and Removing are the names the files read that phase under).
/// </summary>
public enum ConstructionRefundPhase
{
    Prepared, Delivered, Complete,
    Batched = Prepared, Eligible = Delivered, Retained = Delivered, PrepareRemoval = Delivered, Removing = Delivered
}

/// <summary>What stands in a cell a construction site would take.</summary>
internal enum ConstructionPlacementOccupant { None, Blank, Owned, Foreign }

/// <summary>Why a cabin cannot be placed at the aimed spot; None when it can.</summary>
internal enum CabinPlacementIssue { None, Checking, Unavailable, OutOfReach, GroundSupport, GroundFace, Obstacles }

/// <summary>
/// A material a construction stage asks for. The names are what the players pay with: wood,
/// stone and building blocks, metal parts, cabin parts and the wheels and gears of the drive.
/// </summary>
internal enum ConstructionMaterial
{
    Boards, Planks, PlankStairs, Slab, Logs, DebarkedLogs, LogOrStone, CleanStone, Masonry, Mortar,
    FloorBlock, WallBlock, RoofBlock, WoodenFence, Ladder,
    Rod, Plate, IronIngot, Axle,
    CabinGlass, CabinPlate, CabinRod, CabinCloth, CabinLadder, LuxuryPlate, LuxuryRod,
    Wheel, HeavyWheel, TurnaroundWheel, BigTurnaroundWheel, SpurGear, LargeGear,
    EngineeredMetalFitting, EngineeredRoofing, IronFence, WrittenSteelProfile,
    // A roller stage's wheel, under the name the profiles give it.
    WheelPart = Wheel, TurnaroundWheelPart = TurnaroundWheel,
    // The cabin metals under the names CabinConstructionMaterials.Metal gives them: any metal, or silver and gold.
    IronBar = CabinPlate, IronRail = CabinRod, Hinges = LuxuryPlate, Lock = LuxuryRod
}

/// <summary>
/// Layout versions of stations and supports: version 1 routes keep the first port layout, 3 is the
/// current structure layout, 6 the compact underground one (BlockEntityCableNode).
/// </summary>
internal static class CableCarStructureConstants
{
    internal const int RouteLayoutVersion1 = 1;
    internal const int RouteLayoutVersion2 = 2;
    internal const int StructureLayoutVersion3 = 3;
    internal const int UndergroundStructureLayoutVersion6 = 6;
}

/// <summary>
/// The cable system a planner selection or construction site belongs to, as stored in the
/// planner's "system" attribute and returned by ConstructionPlanning.SystemOf.
/// </summary>
internal static class PlannerSystem
{
    internal const int Route = 0, Small = 1, Medium = 2, Large = 3;
}
