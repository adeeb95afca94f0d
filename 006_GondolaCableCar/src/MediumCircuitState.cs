/*
 * Protobuf save data for medium cable loops, plus the rules that price and limit them.
 * MediumCircuitWorldSave holds every circuit; each circuit owns its structures, the cables joining
 * structure ports, its cabins, and its motion and sway state. Cables and cabins refer to
 * structures and segments by string id, not by object reference. ProtoMember numbers are the wire
 * tags, so an existing number must keep its meaning. MediumCircuitRules holds the constants and
 * computes cabin capacity, spool cost, the speed cap and drive power.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

[ProtoContract]
public sealed class MediumCircuitWorldSave
{
    /// <summary>
    /// New saves start at schema 1.
    /// </summary>
    [ProtoMember(1)] public int Schema { get; set; } = 1;
    [ProtoMember(2)] public List<MediumCircuitRecord> Circuits { get; set; } = new();
    [ProtoMember(3)] public long SaveGeneration { get; set; }
}

[ProtoContract]
public sealed class MediumCircuitRecord
{
    [ProtoMember(1)] public string CircuitId { get; set; } = string.Empty;
    /// <summary>
    /// MediumCablePlanning raises this by one for each cable it adds.
    /// </summary>
    [ProtoMember(2)] public long Revision { get; set; }
    [ProtoMember(3)] public string OwnerUid { get; set; } = string.Empty;
    [ProtoMember(4)] public List<MediumLoopStructureRecord> Structures { get; set; } = new();
    [ProtoMember(5)] public List<MediumLoopCableRecord> Cables { get; set; } = new();
    [ProtoMember(6)] public List<MediumLoopCabinRecord> Cabins { get; set; } = new();
    [ProtoMember(7)] public double Progress { get; set; }
    [ProtoMember(8)] public double Speed { get; set; }
    /// <summary>
    /// A nonzero value with cabins present blocks cable changes, as does a non-stationary speed.
    /// </summary>
    [ProtoMember(9)] public int Direction { get; set; }
    [ProtoMember(10)] public long NextAdditionSequence { get; set; }
    /// <summary>
    /// Set when a cable is added to a circuit that already carries cabins.
    /// </summary>
    [ProtoMember(11)] public bool NeedsRedistribution { get; set; }
    [ProtoMember(12)] public int LastNonNeutralDirection { get; set; }
    [ProtoMember(13)] public bool MotionPaused { get; set; }
    [ProtoMember(14)] public double SwayAngle { get; set; }
    [ProtoMember(15)] public double SwayVelocity { get; set; }
    [ProtoMember(16)] public double SwayAtHours { get; set; }
    [ProtoMember(17)] public long MotionSequence { get; set; }
}

[ProtoContract]
public sealed class MediumLoopStructureRecord
{
    [ProtoMember(1)] public string Id { get; set; } = string.Empty;
    [ProtoMember(2)] public MediumLoopStructureKind Kind { get; set; }
    [ProtoMember(3)] public int X { get; set; }
    [ProtoMember(4)] public int Y { get; set; }
    [ProtoMember(5)] public int Z { get; set; }
    [ProtoMember(6)] public int Dimension { get; set; }
    /// <summary>
    /// Counts eighths of a turn; Alignment converts it with Heading * π / 4.
    /// </summary>
    [ProtoMember(7)] public int Heading { get; set; }
    [ProtoMember(8)] public string StationId { get; set; } = string.Empty;
    [ProtoMember(9)] public int StationSide { get; set; }
    [ProtoMember(10)] public StationPowerCache Power { get; set; } = new();
    [ProtoMember(11)] public Dictionary<string, StationPowerCache> ControlPower { get; set; } = new();
    [ProtoMember(12)] public string PlannedPreviousStructureId { get; set; } = string.Empty;
    [ProtoMember(13)] public RollerWearState RollerWear { get; set; }
    [ProtoMember(14)] public ConstructionSiteState Construction { get; set; }
    [ProtoMember(15)] public RouteNodeRecord AdoptedNode { get; set; }
}

[ProtoContract]
public sealed class MediumLoopCableRecord
{
    [ProtoMember(1)] public string Id { get; set; } = string.Empty;
    [ProtoMember(2)] public string StructureA { get; set; } = string.Empty;
    [ProtoMember(3)] public string PortA { get; set; } = string.Empty;
    [ProtoMember(4)] public string StructureB { get; set; } = string.Empty;
    [ProtoMember(5)] public string PortB { get; set; } = string.Empty;
    /// <summary>
    /// Taken from MediumCableGeometry.Measure when the cable is created.
    /// </summary>
    [ProtoMember(6)] public double Sag { get; set; }
    /// <summary>
    /// Computed as the measured length / SpoolLength, rounded up.
    /// </summary>
    [ProtoMember(7)] public int PaidSpools { get; set; }
    [ProtoMember(8)] public bool ClearanceValid { get; set; }
    /// <summary>
    /// Together with GeometryRevision, this decides whether Alignment reads a cable's ends from
    /// FreeEnds or from the port positions.
    /// </summary>
    [ProtoMember(9)] public bool BuiltIn { get; set; }
    [ProtoMember(10)] public int GeometryRevision { get; set; }
}

[ProtoContract]
public sealed class MediumLoopCabinRecord
{
    [ProtoMember(1)] public string CabinId { get; set; } = string.Empty;
    [ProtoMember(2)] public long EntityId { get; set; }
    [ProtoMember(3)] public double Offset { get; set; }
    [ProtoMember(4)] public long AdditionSequence { get; set; }
    [ProtoMember(5)] public string SegmentId { get; set; } = string.Empty;
    [ProtoMember(6)] public double SegmentDistance { get; set; }
    [ProtoMember(7)] public float? StoppedYaw { get; set; }
    [ProtoMember(8)] public string Variant { get; set; } = string.Empty;
}

internal static class MediumCircuitRules
{
    internal const string SaveKey = "gondolacablecar-medium-circuits-v1";
    internal const double SpoolLength = 25;
    internal const double CabinSpacing = 200;
    internal const double BoardingSpeed = 1;
    internal const double BoardingLength = 5;
    internal const double TrackOffset = 4;
    internal const double TurnRadius = 4;
    internal const int EntryDistance = 10;
    internal const int TurnaroundDistance = 13;

    /// <summary>
    /// Example: 650 / 200 = 3.25 gives 3 cabins, and 150 floors to 0 but is raised to 2. An
    /// incomplete loop, or a NaN, infinite or non-positive length, gives 0. The int.MaxValue bound
    /// keeps the cast in range.
    /// </summary>
    internal static int Capacity(double length, bool complete) =>
        complete && double.IsFinite(length) && length > 0
            ? (int)Math.Max(2, Math.Min(int.MaxValue, Math.Floor(length / CabinSpacing)))
            : 0;

    /// <summary>
    /// Example: 60 / 25 = 2.4 gives 3 spools. The upper bound keeps the rounded-up count within
    /// int, and out-of-range lengths throw instead of returning a count.
    /// </summary>
    internal static int Spools(double length)
    {
        if (!double.IsFinite(length) || length <= 0 ||
            length > int.MaxValue * SpoolLength)
            throw new ArgumentOutOfRangeException(nameof(length));
        return (int)Math.Ceiling(length / SpoolLength);
    }

    /// <summary>
    /// The configured top speed is lowered to the slowest cabin variant's limit; with no cabins it
    /// stays at config.MaxTravelSpeed.
    /// </summary>
    internal static double MaximumSpeed(
        GondolaCableCarConfig config,
        IEnumerable<MediumLoopCabinRecord> cabins)
    {
        double speed = config.MaxTravelSpeed;
        foreach (MediumLoopCabinRecord cabin in cabins)
            speed = Math.Min(speed, GondolaCabinSimulation.MaximumSpeed(
                config,
                cabin.Variant));
        return speed;
    }

    internal static double FullSpeedPower(
        GondolaCableCarConfig config,
        IEnumerable<MediumLoopCabinRecord> cabins) =>
        config.DriveContributionForFullSpeed *
            MediumCircuitRules.LoadMultiplier(cabins);

    /// <summary>
    /// The result is the mean of the summed and heaviest multipliers. Example: multipliers 1 and
    /// 1.5 give (2.5 + 1.5) * 0.5 = 2. An empty fleet gives 0, which makes FullSpeedPower 0.
    /// </summary>
    internal static double LoadMultiplier(
        IEnumerable<MediumLoopCabinRecord> cabins)
    {
        double total = 0;
        double heaviest = 0;
        foreach (MediumLoopCabinRecord cabin in cabins)
        {
            double multiplier = GondolaPower.CabinLoadMultiplier(cabin.Variant);
            total += multiplier;
            heaviest = Math.Max(heaviest, multiplier);
        }
        return (total + heaviest) * 0.5;
    }
}
