/*
 * Defines the protobuf save data for small circuits and shared numeric rules for lengths. A world
 * save holds circuit records. Each record owns its structures, the cables joining structure ports,
 * and its cabins, which refer to path segments by string ids. The ProtoMember numbers are the wire
 * tags, so renumbering one stops existing saves from reading that field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace GondolaCableCar;

[ProtoContract]
public sealed class SmallCircuitWorldSave {
  [ProtoMember(1)]
  public int Schema { get; set; } = 1; [ProtoMember(2)]
  public List<SmallCircuitRecord> Circuits { get; set; } = [];
  [ProtoMember(3)]
  public long SaveGeneration { get; set; }
}
/// <summary>
/// Apply raises Revision by one. The removal code treats Speed within 0.0001 of zero with Direction
/// 0 as stopped, and a cabin's path position is Progress plus its Offset, wrapped to the path
/// length.
/// </summary>
[ProtoContract]
public sealed class SmallCircuitRecord {
  [ProtoMember(1)]
  public string CircuitId { get; set; } = string.Empty; [ProtoMember(2)]
  public long Revision { get; set; } [ProtoMember(3)]
  public string OwnerUid { get; set; } = string.Empty;
  [ProtoMember(4)]
  public List<SmallStructureRecord> Structures { get; set; } = [];
  [ProtoMember(5)]
  public List<SmallCableRecord> Cables { get; set; } = [];
  [ProtoMember(6)]
  public List<SmallCabinRecord> Cabins { get; set; } = [];
  [ProtoMember(7)]
  public double Progress { get; set; } [ProtoMember(8)]
  public double Speed { get; set; } [ProtoMember(9)]
  public int Direction { get; set; } [ProtoMember(10)]
  public long NextAdditionSequence { get; set; } [ProtoMember(11)]
  public bool NeedsRedistribution { get; set; } [ProtoMember(12)]
  public int LastNonNeutralDirection { get; set; } [ProtoMember(13)]
  public bool MotionPaused { get; set; } [ProtoMember(14)]
  public double SwayAngle { get; set; } [ProtoMember(15)]
  public double SwayVelocity { get; set; } [ProtoMember(16)]
  public double SwayAtHours { get; set; }
}
[ProtoContract]
public sealed class SmallStructureRecord {
  [ProtoMember(1)]
  public string Id { get; set; } = string.Empty;
  [ProtoMember(2)]
  public SmallStructureKind Kind { get; set; } [ProtoMember(3)]
  public int X { get; set; } [ProtoMember(4)] public int Y { get; set; }
  [ProtoMember(5)]
  public int Z { get; set; } [ProtoMember(6)] public int Dimension { get; set; }
  [ProtoMember(7)]
  public int Heading { get; set; } [ProtoMember(8)]
  public string StationId { get; set; } = string.Empty;
  [ProtoMember(9)]
  public int StationSide { get; set; }
  [ProtoMember(10)]
  public StationPowerCache Power { get; set; } = new();
  [ProtoMember(11)]
  public bool CeilingMounted { get; set; }
  [ProtoMember(12)]
  public Dictionary<string, StationPowerCache> ControlPower { get; set; } = [];
  [ProtoMember(13)]
  public string PlannedPreviousStructureId { get; set; } = string.Empty;
  [ProtoMember(14)]
  public RollerWearState RollerWear { get; set; }
  [ProtoMember(15)]
  public ConstructionSiteState Construction { get; set; }
}
[ProtoContract]
public sealed class SmallCableRecord {
  [ProtoMember(1)]
  public string Id { get; set; } = string.Empty;
  [ProtoMember(2)]
  public string StructureA { get; set; } = string.Empty;
  [ProtoMember(3)]
  public string PortA { get; set; } = string.Empty;
  [ProtoMember(4)]
  public string StructureB { get; set; } = string.Empty;
  [ProtoMember(5)]
  public string PortB { get; set; } = string.Empty;
  [ProtoMember(6)]
  public double Sag { get; set; } [ProtoMember(7)]
  public int PaidSpools { get; set; }
  [ProtoMember(8)]
  public bool ClearanceValid { get; set; }
  [ProtoMember(9)]
  public bool BuiltIn { get; set; }
}
/// <summary>
/// SegmentId takes the forms "cable:&lt;cable id&gt;", "station:&lt;structure id&gt;:left" or
/// ":right", or "turn:&lt;structure id&gt;", and SegmentDistance is measured from that segment's A
/// end.
/// </summary>
[ProtoContract]
public sealed class SmallCabinRecord {
  [ProtoMember(1)]
  public string CabinId { get; set; } = string.Empty;
  [ProtoMember(2)]
  public long EntityId { get; set; } [ProtoMember(3)]
  public double Offset { get; set; }
  [ProtoMember(4)]
  public long AdditionSequence { get; set; }
  [ProtoMember(5)]
  public string SegmentId { get; set; } = string.Empty;
  [ProtoMember(6)]
  public double SegmentDistance { get; set; }
  [ProtoMember(7)]
  public float? StoppedYaw { get; set; }
  [ProtoMember(8)]
  public string Variant { get; set; } = string.Empty;
}
/// <summary>
/// Names one port by its owning structure id and port code.
/// </summary>
readonly record struct SmallPortId(string StructureId, string Code);

static class SmallCircuitRules {
  internal const double SpoolLength = 50, CabinSpacing = 50, MaximumSpeed = 6,
      BoardingSpeed = 1, BoardingLength = 2.5, StationCableHeight = 4.5,
      CabinBottomBelowCable = 3.625, TrackOffset = 2, TurnRadius = 2;
  /// <summary>
  /// Gives whole cabin slots at one per 50 units, so 120 gives 2. A non-finite or negative length
  /// gives 0, and huge lengths are capped at int.MaxValue.
  /// </summary>
  internal static int Capacity(double length) => double.IsFinite(length) && length >= 0
      ? (int)Math.Min(int.MaxValue, Math.Floor(length / CabinSpacing)) : 0;
  /// <summary>
  /// Rounds the spool count up, so 120 gives 3. Lengths that are not positive, not finite or would
  /// need more than int.MaxValue spools throw.
  /// </summary>
  internal static int Spools(double length) {
    if (!double.IsFinite(length) || length <= 0 || length > SpoolLength * int.MaxValue)
      throw new ArgumentOutOfRangeException(nameof(length));
    return (int)Math.Ceiling(length / SpoolLength);
  }
  /// <summary>
  /// Maps any finite value into the range from 0 up to length, also for negatives: -7 with length
  /// 100 gives -7 % 100 = -7, then 93, then 93 % 100 = 93. Bad input throws with the parameter
  /// named length even when value is at fault.
  /// </summary>
  internal static double Wrap(double value, double length) {
    if (!double.IsFinite(value) || !double.IsFinite(length) || length <= 0)
      throw new ArgumentOutOfRangeException(nameof(length));
    return ((value % length) + length) % length;
  }
}
