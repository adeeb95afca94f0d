namespace GondolaCableCar;

using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

internal interface INativeTransportEntityAccess {
    void Preflight(Entity candidate);
    void InsertIntoChunk(Entity candidate);
    bool Load(Entity candidate);
    void RestorePassenger(Entity cabin, Entity passenger, string seatId);
    void RemoveExact(Entity candidate);
    void ReleaseTracking(Entity candidate);
}

/// <summary>
/// Implicit values follow declaration order. Returning comes after Retired here, so its number is
/// the highest; do not reorder.
/// </summary>
internal enum VirtualTransportPhase {
    Live,
    Detaching,
    Dormant,
    Restoring,
    Retired,
    Returning,
    // Other names the files read these phases under.
    NativeLive = Live, ReturnAccepted = Returning, ReturningLive = Retired
}

internal enum VirtualTravelMode { Paused, Native, Virtual,
    None = Paused }

internal interface IVirtualTransportTravel {
    VirtualTravelMode PrepareLarge(RouteRecord route, OrderedRoutePath path, float dt);
    bool PrepareSmall(SmallCircuitRecord circuit, SmallCircuitPath path, float dt, out IReadOnlySet<long> virtualCabins);
}

internal interface IVirtualTransportReturnWorld : IVirtualTransportHandoverWorld {
    VirtualTransportReturnBatch PrepareReturn(VirtualCabinSnapshot source, long generation);
    bool PublishReturn(VirtualTransportToken token, VirtualTransportReturnBatch batch);
    bool ReturnedNativeDataIsSaved(VirtualTransportToken token, VirtualTransportReturnBatch batch);
    void CompleteReturn(VirtualTransportToken token, VirtualTransportReturnBatch receipt);
}

/// <summary>
/// Values start at 1, so a default-initialised field (0) matches none of these commands.
/// </summary>
internal enum RouteControlCommand { RequestStop = 1, ToggleParkingLatch = 2, GearReverse = 3, GearNeutral = 4, GearForward = 5, RequestNextStop = 6 }
/// <summary>
/// Values start at 1, so a default-initialised field (0) matches none of these event types.
/// </summary>
internal enum RouteAudioEventType { Start = 1, BrakeBegin = 2, StationEntry = 3, TowerPass = 4, Stop = 5, LeverDetent = 6, CabinCreak = 7 }
public enum MediumLoopStructureKind {
    RoofedStation,
    Entry,
    DoubleTower,
    HighDoubleTower,
    CeilingStation,
    DoubleCeilingSupport,
    Turnaround,
    CeilingTurnaround,
    SingleTower,
    SingleCeilingSupport,
    // Kinds the files name beyond the first ten.
    EntrySwitch, ExitEndpoint, HighTower, Pillar, PillarCeiling,
    StationEndpoint, StationTurn, Tower, WallTurnaround,
    // The surface station and its supports under the names the station checks read: the entry and the
    // double ceiling support are the supports opposite a station's turnaround.
    CoreStation = RoofedStation, Station = RoofedStation, SurfaceStation = RoofedStation,
    Support = Entry, CeilingSupport = DoubleCeilingSupport
}

public enum SmallStructureKind { Station, Entry, DoubleTower, SingleTower, Turnaround,
    // Kinds the files name beyond the first five.
    Bogie, Cab, CableCar, CeilingCart, CrossLink, DriveUnit, Gate, LongSupport, PlatformControl, Rope, Straight, TrackPlatform }
internal enum LargeHouseModuleKind {
    Seat,
    Container,
    Radio,
    Bed,
    Anvil,
    Forge,
    Firepit,
    Lamp,
    ToolRack,
    Bellows,
    Table,
    Bloomery,
    BloomeryChimney,
    Quern,
    Oven,
    MoldRack,
    ToolMold,
    IngotMold,
    CableExtruder,
    // Other names: the server's cushion transfer takes the seat that the client asks it for, so the
    // parlor seat is the seat; the forge session's tongs, hammer and tuyere are the mold rack and the
    // two floor molds, which it handles and gives the same sounds. The rest are kinds of their own;
    // the workplace range starts before the first kind and ends after the last.
    BloomeryMold, ErdofenBrickLarge, ForgeFirepitIron = -1,
    ParlorSeat = Seat, Tongs = MoldRack, Hammer = ToolMold, Tuyere = IngotMold
}
/// <summary>
/// The numbers are fixed explicitly rather than taken from enum order, so adding members elsewhere
/// leaves them unchanged.
/// </summary>
internal static class LargeBellowsWire {
    internal const int Pump = 7658;
}
/// <summary>
/// Grind and Stop are adjacent numbers; keep them distinct from each other and from the bellows
/// pump value.
/// </summary>
internal static class LargeQuernWire {
    internal const int Grind = 7664;
    internal const int Stop = 7665;
}
/// <summary>
/// Byte-backed with implicit values, so each member's number is its position. Append new actions at
/// the end, because inserting one renumbers every later member.
/// </summary>
internal enum LargeForgeAction : byte { Insert, Take, Interact, Pour,
    // The actions that carry a hit point: Hit is the interaction, Fix the pour.
    Hit = Interact, Fix = Pour }
/// <summary>
/// Byte-backed with implicit values. Append new actions at the end so existing members keep their
/// numbers.
/// </summary>
internal enum LargeAnvilAction : byte { Place, Strike, SelectRecipe, Take, CollectReturn, Inspect, ToolMode, Rotate, BeginDetail }
/// <summary>
/// Byte-backed with implicit values, so position is identity. Insert new doors only at the end.
/// </summary>
internal enum LargeHouseDoor : byte { Left, Right, Captain, Hatch, Balcony, ForeBalcony, ForeHatch, AtticLeftFore, AtticLeftRear, AtticRightFore, AtticRightRear }
internal enum LargeBuildMaterial {
    Stone, Mortar, Floor, Roof, DebarkedLog, Board, WoodenLadder, IronRod, Wheel, IronPlate, WoodenFence, RoofPlanks,
    EngineeredMetalFitting, EngineeredRoofing, IronFence, WrittenSteelProfile
}
internal enum LargeCabinModelPart {
    Body,
    LeftDoor,
    RightDoor,
    CaptainDoor,
    HatchLeft,
    HatchRight,
    CaptainLever,
    BalconyDoor,
    GripUpright,
    GripJaws,
    ForeBalconyDoor,
    ForeHatch,
    LeftDoorSecond,
    RightDoorSecond,
    AtticLeftForeFirst,
    AtticLeftForeSecond,
    AtticLeftRearFirst,
    AtticLeftRearSecond,
    AtticRightForeFirst,
    AtticRightForeSecond,
    AtticRightRearFirst,
    AtticRightRearSecond,
    // Other names of the door leaves, the grip (the meshes have only the upright and the jaws, and the
    // renderer stretches the pad beside the jaws) and the first attic leaf (14 in the door animation).
    DoorLeft0 = LeftDoor, DoorLeft1 = LeftDoorSecond, DoorRight0 = RightDoor, DoorRight1 = RightDoorSecond,
    GripPad = GripUpright, AtticUpstreamLeft = AtticLeftForeFirst
}
internal enum StructurePartKind {
    Space,
    Reserved,
    ColliderFloor,
    ColliderPost,
    Floor,
    Solid,
    Metal,
    PowerPort,
    BottomPowerPort,
    ControlLever,
    TimberPost,
    BeamX,
    BeamZ,
    DiagonalXPositive,
    DiagonalXNegative,
    DiagonalZPositive,
    DiagonalZNegative,
    RoofLeft,
    RoofRight,
    Pulley,
    RoofCenter, WallCollider
}

internal enum LargeWorkshopOpenStatus {
    Opened, Unavailable, Denied, Preparing, UnsupportedState,
    IncompatibleHouse
}

/// <summary>
/// Pending is first, so a zeroed cell reads as Pending rather than Clear.
/// </summary>
internal enum LargePlacementCellState : byte {
    Pending,
    Clear,
    Blocked,
    Unavailable
}

internal enum StructurePlacementMode { Any, Floor, Ceiling }
internal enum LargeSingleStructureKind { RoofedStation, Entry, Tower, HighTower,
    // Other names: the station is the one station kind, the station entry and exit are the entry/exit
    // support, and the heavy structures are the two towers. The rest are kinds of their own.
    Station = RoofedStation, StationEntry = Entry, StationExit = Entry, StructureHeavyA = Tower, StructureHeavyB = HighTower,
    Plain, Platform, Floor, ServiceStation, Standard }
/// <summary>
/// None is 0, so a default value reports no failure.
/// </summary>
internal enum LargeSinglePathFailure {
    None, InvalidData, Incomplete, Branch, Loop, Disconnected, StationEntry, Span, Curve, Clearance, WornWheel, StationChoice, StationConnection
}
