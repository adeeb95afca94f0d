/*
 * Plans and applies the removal of a structure or a single cable from a small circuit, and turns
 * stored cabin places back into world points. Prepare or PrepareCable sorts each cabin into one to
 * recover or a survivor with a segment id, a distance and, where one is known, a yaw. Apply then
 * builds a copy of the circuit with those changes. When recovered cabins are returned first,
 * AfterConfirmedReturns checks that only they vanished and moves the plan onto the new revision.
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

internal static class SmallCircuitDamage {
  /// <summary>
  /// Each confirmed return must raise the revision by one, so with original revision 10 and three
  /// cabins to recover the current record must be at 13; checked makes an overflowing sum throw
  /// instead of wrapping. The result carries the current revision and an empty recovery set, so
  /// Apply accepts it and removes no more cabins.
  /// </summary>
  internal static SmallCircuitRemovalPlan AfterConfirmedReturns(SmallCircuitRecord original,
      SmallCircuitRecord current, SmallCircuitRemovalPlan plan) {
    // The circuit must still be stopped and otherwise untouched: same id, owner, progress and
    // addition sequence, speed within 0.0001 of zero and neutral direction.
    if (plan.Revision != original.Revision || original.CircuitId != current.CircuitId ||
        current.Revision != checked(original.Revision + plan.CabinIdsToRecover.Count) ||
        !double.IsFinite(current.Progress) || current.Progress != original.Progress ||
        !double.IsFinite(current.Speed) || Math.Abs(current.Speed) > 0.0001 ||
        current.Direction != 0 || original.OwnerUid != current.OwnerUid ||
        original.NextAdditionSequence != current.NextAdditionSequence) {
      throw new InvalidOperationException(
          "Structure removal changed while cabin returns were pending.");
    }
    // Structures are matched by ordinal id; a duplicate id in the original makes ToDictionary
    // throw, and the distinct count rejects duplicates in the current list.
    var beforeStructures = original.Structures.ToDictionary(s => s.Id, StringComparer.Ordinal);
    if (current.Structures.Count != beforeStructures.Count ||
        current.Structures.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() !=
            current.Structures.Count || current.Structures.Any(s =>
                !beforeStructures.TryGetValue(s.Id, out var a) || s.Kind != a.Kind ||
                s.X != a.X || s.Y != a.Y || s.Z != a.Z || s.Dimension != a.Dimension ||
                s.Heading != a.Heading || s.StationId != a.StationId ||
                s.StationSide != a.StationSide)) {
      throw new InvalidOperationException(
          "Structure identities changed during cabin recovery.");
    }
    // Cables must be unchanged, and every cable the plan removes must be one of the original
    // cables.
    var beforeCables = original.Cables.ToDictionary(c => c.Id, StringComparer.Ordinal);
    if (current.Cables.Count != beforeCables.Count ||
        current.Cables.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() !=
            current.Cables.Count || current.Cables.Any(c =>
                !beforeCables.TryGetValue(c.Id, out var a) || c.StructureA != a.StructureA ||
                c.StructureB != a.StructureB || c.PortA != a.PortA || c.PortB != a.PortB ||
                c.Sag != a.Sag || c.PaidSpools != a.PaidSpools || c.BuiltIn != a.BuiltIn ||
                c.ClearanceValid != a.ClearanceValid) ||
        plan.RemovedCableIds.Any(id => !beforeCables.ContainsKey(id))) {
      throw new InvalidOperationException(
          "Cable identities or refunds changed during cabin recovery.");
    }
    var beforeCabins = original.Cabins.ToDictionary(c => c.CabinId, StringComparer.Ordinal);
    // The current cabins must be exactly the original ones outside the recovery set, with
    // unchanged entity, offset, sequence and variant and no shared entity id. Each survivor also
    // needs a saved position with a non-blank segment and a finite, non-negative distance.
    var survivors = beforeCabins.Values.Where(c => !plan.CabinIdsToRecover.Contains(c.CabinId))
        .ToDictionary(c => c.CabinId, StringComparer.Ordinal);
    if (plan.CabinIdsToRecover.Any(id => !beforeCabins.ContainsKey(id)) ||
        current.Cabins.Count != survivors.Count ||
        current.Cabins.Select(c => c.CabinId).Distinct(StringComparer.Ordinal).Count() !=
            current.Cabins.Count ||
        current.Cabins.Select(c => c.EntityId).Distinct().Count() != current.Cabins.Count ||
        current.Cabins.Any(c =>
            !survivors.TryGetValue(c.CabinId, out var a) || c.EntityId != a.EntityId ||
            c.Offset != a.Offset || c.AdditionSequence != a.AdditionSequence ||
            c.Variant != a.Variant) ||
        plan.SurvivingPositions.Count != survivors.Count ||
        survivors.Keys.Any(id =>
            !plan.SurvivingPositions.TryGetValue(id, out var position) ||
            string.IsNullOrWhiteSpace(position.Structure) ||
            !double.IsFinite(position.Distance) || position.Distance < 0)) {
      throw new InvalidOperationException(
          "Cabin returns are incomplete or a surviving cabin changed.");
    }
    return new SmallCircuitRemovalPlan(current.Revision,
        plan.RemovedCableIds.ToHashSet(StringComparer.Ordinal), [],
        plan.SurvivingPositions.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal),
        plan.SurvivingYaws.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
  }

  /// <summary>
  /// Returns null when the distance is invalid, the segment id matches nothing, a cable end
  /// structure is missing, or the distance runs more than 0.000001 past the segment's length.
  /// </summary>
  internal static Vec3d? SavedPosition(SmallCircuitRecord circuit, SmallCabinRecord cabin) {
    if (!double.IsFinite(cabin.SegmentDistance) || cabin.SegmentDistance < 0) return null;
    SmallPathSegment? candidate = null;
    // A cable segment is named "cable:" plus the cable id and is sampled between its two ports
    // with the cable's sag.
    var cable = circuit.Cables.FirstOrDefault(c => "cable:" + c.Id == cabin.SegmentId);
    if (cable is not null) {
      var a = circuit.Structures.FirstOrDefault(s => s.Id == cable.StructureA);
      var b = circuit.Structures.FirstOrDefault(s => s.Id == cable.StructureB);
      if (a is null || b is null) return null;
      candidate = new(cabin.SegmentId, new(a.Id, cable.PortA), new(b.Id, cable.PortB),
          CableGeometry.SampleSpan(SmallStructureGeometry.Port(a, cable.PortA),
              SmallStructureGeometry.Port(b, cable.PortB), cable.Sag, .25));
    }
    // A station segment runs from one side's front port to its rear port. A turnaround segment is
    // a half circle of 65 points with radius 2 in local coordinates: x = -2 at i = 0, z = 2 times
    // StationSide at i = 32, x = 2 at i = 64. A later match overwrites an earlier one.
    foreach (var structure in circuit.Structures) {
      if (structure.Kind == SmallStructureKind.Station)
        foreach (var part in new[] { "left", "right" })
          if (cabin.SegmentId == "station:" + structure.Id + ":" + part)
            candidate = new(cabin.SegmentId, new(structure.Id, part + "-front"),
                new(structure.Id, part + "-rear"),
                new[] { SmallStructureGeometry.Port(structure, part + "-front"),
                    SmallStructureGeometry.Port(structure, part + "-rear") });
      if (structure.Kind == SmallStructureKind.Turnaround &&
          cabin.SegmentId == "turn:" + structure.Id)
        candidate = new(cabin.SegmentId, new(structure.Id, "left"),
            new(structure.Id, "right"),
            Enumerable.Range(0, 65).Select(i => SmallStructureGeometry.LocalToWorld(
                structure, -2 * Math.Cos(Math.PI * i / 64.0),
                SmallStructureGeometry.CableHeight(structure),
                structure.StationSide * 2 * Math.Sin(Math.PI * i / 64.0))));
    }
    return candidate is not null && cabin.SegmentDistance >= 0 &&
        cabin.SegmentDistance <= candidate.Length + .000001
        ? candidate.Position(cabin.SegmentDistance) : null;
  }

  /// <summary>
  /// Lowers the saved point by CabinBottomBelowCable, 3.625, and uses the first structure's
  /// dimension; throws unless the circuit is stopped and has structures and the yaw is finite.
  /// </summary>
  internal static NativeTransportDestination SavedDestination(SmallCircuitRecord circuit,
      SmallCabinRecord cabin, float yaw) {
    if (!float.IsFinite(yaw) || circuit.Structures.Count == 0 || !double.IsFinite(circuit.Speed) ||
        Math.Abs(circuit.Speed) > .0001 || circuit.Direction != 0) {
      throw new InvalidOperationException("A broken circuit must remain stationary.");
    }
    var position = SavedPosition(circuit, cabin)
        ?? throw new InvalidOperationException("Saved cabin section is no longer available.");
    position.Y -= SmallCircuitRules.CabinBottomBelowCable;
    return new(position, yaw, circuit.Structures[0].Dimension);
  }

  /// <summary>
  /// Works on a serialize and deserialize round trip, so the passed record is not edited. The
  /// revision bump at the end makes this plan stale for the result; speed and direction are zeroed,
  /// and redistribution is flagged only if cabins remain.
  /// </summary>
  internal static SmallCircuitRecord Apply(SmallCircuitRecord circuit,
      SmallCircuitRemovalPlan plan, string structureId) {
    if (circuit.Revision != plan.Revision)
      throw new InvalidOperationException("Stale structure removal plan.");
    var result = SerializerUtil.Deserialize<SmallCircuitRecord>(
        SerializerUtil.Serialize(circuit));
    result.Structures.RemoveAll(s => s.Id == structureId);
    result.Cables.RemoveAll(c => plan.RemovedCableIds.Contains(c.Id));
    result.Cabins.RemoveAll(c => plan.CabinIdsToRecover.Contains(c.CabinId));
    // Every remaining cabin needs an entry in SurvivingPositions or the indexer throws; yaw
    // changes only where the plan has one.
    foreach (var cabin in result.Cabins) {
      var position = plan.SurvivingPositions[cabin.CabinId];
      cabin.SegmentId = position.Structure;
      cabin.SegmentDistance = position.Distance;
      if (plan.SurvivingYaws.TryGetValue(cabin.CabinId, out var yaw))
        cabin.StoppedYaw = yaw;
    }
    result.Speed = 0; result.Direction = 0;
    result.NeedsRedistribution = result.Cabins.Count > 0; result.Revision++;
    return result;
  }

  /// <summary>
  /// Removes every cable touching the structure and adds every station and turnaround segment id
  /// the structure could own; ids of the wrong kind simply match no cabin.
  /// </summary>
  internal static SmallCircuitRemovalPlan Prepare(SmallCircuitRecord circuit,
      SmallCircuitPath oldPath, string structureId) {
    var removedCables = circuit.Cables
        .Where(c => c.StructureA == structureId || c.StructureB == structureId)
        .Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
    var removedSegments = removedCables.Select(id => "cable:" + id)
        .ToHashSet(StringComparer.Ordinal);
    removedSegments.Add("station:" + structureId + ":left");
    removedSegments.Add("station:" + structureId + ":right");
    removedSegments.Add("turn:" + structureId);
    return PrepareSegments(circuit, oldPath, removedCables, removedSegments, structureId);
  }

  internal static SmallCircuitRemovalPlan PrepareCable(SmallCircuitRecord circuit,
      SmallCircuitPath path, string cableId) {
    if (!circuit.Cables.Any(c => c.Id == cableId))
      throw new ArgumentException("Cable does not exist.", nameof(cableId));
    // A null structure id is passed on to the endpoint test.
    return PrepareSegments(circuit, path, new(StringComparer.Ordinal) { cableId },
        new(StringComparer.Ordinal) { "cable:" + cableId }, null);
  }

  /// <summary>
  /// With an old path, each cabin's place comes from circuit progress plus its offset, wrapped to
  /// the path length, and is measured from the segment's A end: on a reversed segment of length 10,
  /// 3 units in gives distance 7. Without a path the saved segment, distance and stopped yaw are
  /// used.
  /// </summary>
  private static SmallCircuitRemovalPlan PrepareSegments(SmallCircuitRecord circuit,
      SmallCircuitPath oldPath, HashSet<string> cableIds, HashSet<string> removedSegments,
      string? structureId) {
    var toRecover = new HashSet<string>(StringComparer.Ordinal);
    var positions = new Dictionary<string, (string, double)>(StringComparer.Ordinal);
    var yaws = new Dictionary<string, float>(StringComparer.Ordinal);
    foreach (var cabin in circuit.Cabins) {
      var segmentId = cabin.SegmentId;
      var distance = cabin.SegmentDistance;
      var endpointGone = false;
      if (oldPath is not null) {
        var progress = SmallCircuitRules.Wrap(circuit.Progress + cabin.Offset, oldPath.Length);
        var oldSegment = oldPath.At(progress);
        var segment = oldSegment.Segment;
        var normalized = progress - oldSegment.Start;
        segmentId = segment.Id;
        distance = oldSegment.Reversed ? segment.Length - normalized : normalized;
        // A cabin within 0.000001 of an end port owned by the removed structure is recovered even
        // if its segment survives.
        endpointGone = distance < .000001 && segment.A.StructureId == structureId ||
            segment.Length - distance < .000001 && segment.B.StructureId == structureId;
      }
      if (removedSegments.Contains(segmentId) || endpointGone) toRecover.Add(cabin.CabinId);
      else {
        positions.Add(cabin.CabinId, (segmentId, distance));
        var yaw = oldPath is not null
            ? SmallFleetMotion.Pose(oldPath, circuit.Progress + cabin.Offset).Yaw
            : cabin.StoppedYaw;
        // Missing or non-finite yaws are left out, so Apply keeps that cabin's stored yaw.
        if (yaw is { } value && float.IsFinite(value)) yaws.Add(cabin.CabinId, value);
      }
    }
    return new(circuit.Revision, cableIds, toRecover, positions, yaws);
  }
}
