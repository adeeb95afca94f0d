/*
 * Builds and caches the per-cell collision boxes of one large multi-block structure turned to one
 * of eight headings, along with the cell lists that construction uses: reserved, excavation,
 * placement, clearance and foundation-ground cells. The constructor fixes the full-structure map
 * and those lists, and At then yields the partly built map for a stage count, keeping only the
 * latest snapshot. For stations, the model is split into a frame shape and a gate-leaf shape.
 * Their maps are built per closed-end and gate mask, joined in FinishedCollision and widened with
 * gate selection boxes in FinishedSelection. Caches filled after construction are guarded by
 * cacheSync, and the concurrent dictionaries are read without the lock first.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

internal sealed class LargeSingleSiteGeometry
{
  /// <summary>
  /// Shared empty map, returned by Map when there are no elements and used by At as the appended
  /// layer once every stage is done.
  /// </summary>
  private static readonly IReadOnlyDictionary<CollisionCell, Cuboidf[]> Empty = new ReadOnlyDictionary<CollisionCell, Cuboidf[]>(new Dictionary<CollisionCell, Cuboidf[]>());

  private readonly Shape source;
  private readonly LargeSingleStructureDesign design;
  /// <summary>
  /// Eighths of a turn, from 0 to 7; Rotate and Map both turn by this value.
  /// </summary>
  private readonly int heading;
  private readonly int revision;
  private readonly IReadOnlyDictionary<CollisionCell, Cuboidf[]> complete;
  private readonly IReadOnlyList<CollisionCell> reserved;
  private readonly IReadOnlyList<CollisionCell> clearance;
  private readonly IReadOnlyList<CollisionCell> ground;
  private readonly IReadOnlyList<CollisionCell> excavation;
  private readonly IReadOnlyList<CollisionCell> placement;
  /// <summary>
  /// Holds only the most recently built stage snapshot, so asking for alternating stage counts
  /// rebuilds each time.
  /// </summary>
  private LargeSingleStageGeometry? current;
  private IReadOnlyList<CollisionCell>? endCells;
  private IReadOnlyList<CollisionCell>? gateCells;
  private Shape? gateFrameShape;
  private Shape? gateLeafShape;
  private readonly object cacheSync = new();
  /// <summary>
  /// Finished collision maps keyed by (mask, closedEnds), read without the lock and written only
  /// under cacheSync.
  /// </summary>
  private readonly ConcurrentDictionary<(int, int), IReadOnlyDictionary<CollisionCell, Cuboidf[]>> gateBodies = new();
  /// <summary>
  /// Plain dictionary, read and written only inside cacheSync.
  /// </summary>
  private readonly Dictionary<(int, int), IReadOnlyDictionary<CollisionCell, Cuboidf[]>> gateTargets = [];
  /// <summary>
  /// Finished selection maps keyed by (mask, closedEnds), each holding the collision boxes plus
  /// both gates' selection boxes.
  /// </summary>
  private readonly ConcurrentDictionary<(int, int), IReadOnlyDictionary<CollisionCell, Cuboidf[]>> gateSelections = new();
  /// <summary>
  /// Frame maps are keyed by closed-end mask and leaf maps by gate mask; InitialCollision seeds
  /// entries 3 and 0, and later entries are added only under cacheSync.
  /// </summary>
  private readonly Dictionary<int, IReadOnlyDictionary<CollisionCell, Cuboidf[]>> gateFrames = [];
  private readonly Dictionary<int, IReadOnlyDictionary<CollisionCell, Cuboidf[]>> gateLeaves = [];

  internal LargeSingleSiteGeometry(Shape source, LargeSingleStructureKind kind, int heading, int revision = -1)
  {
    this.revision = revision;
    this.design = LargeSingleStructureDesign.For(kind, revision);
    // A design with four headings accepts only even values, so heading 3 is rejected there but
    // allowed otherwise.
    if (heading is < 0 or > 7 || design.HeadingCount is 4 && heading % 2 != 0) throw new ArgumentOutOfRangeException(nameof(heading));
    this.source = LargeSingleConstructionAssembly.GeometrySource(source, kind, revision);
    this.heading = heading;
    // heading must already be set here, because InitialCollision and the GateCells read below both
    // go through Map, which turns by it.
    this.complete = this.InitialCollision();
    // Duplicates are removed, so a gate cell that also lies inside the structure appears once;
    // cells sort bottom-up by Y, then Z, then X.
    this.reserved = Array.AsReadOnly([.. this.complete.Keys.Concat(this.GateCells).Append(this.ControllerCell).Distinct().OrderBy(c => c.Y).ThenBy(c => c.Z).ThenBy(c => c.X)]);
    IEnumerable<CollisionCell> liveExcavation = kind is LargeSingleStructureKind.Station
      ? LargeSingleStructureDesign.StationExcavation(revision).Select(c => Rotate(new(c.X, c.Y, c.Z), heading))
      : Enumerable.Empty<CollisionCell>();
    // Excavation sorts top-down, with Y descending, which is the reverse of the other lists.
    this.excavation = Array.AsReadOnly([.. liveExcavation.OrderByDescending(c => c.Y).ThenBy(c => c.Z).ThenBy(c => c.X)]);
    HashSet<CollisionCell> digging = [.. this.excavation];
    // Placement is reserved minus any cell being dug, kept in reserved order.
    this.placement = Array.AsReadOnly([.. this.reserved.Where(c => !digging.Contains(c))]);
    this.clearance = Array.AsReadOnly([.. this.reserved.Concat(liveExcavation).Distinct().OrderBy(c => c.Y).ThenBy(c => c.Z).ThenBy(c => c.X)]);
    // Foundation ground is the cell directly under each base-layer cell (Y 0, or Y -3 for stations
    // of a revision other than 0) that has a box reaching its floor within 1e-5. Cells below that
    // the structure itself fills are dropped. For example, a box with Y1 0 at cell (2,0,1) adds
    // (2,-1,1).
    this.ground = Array.AsReadOnly([.. this.complete.Where(p => (p.Key.Y == 0 || kind is LargeSingleStructureKind.Station && revision is not 0 && p.Key.Y == -3) && p.Value.Any(b => b.Y1 <= 1e-5f)).Select(p => new CollisionCell(p.Key.X, p.Key.Y - 1, p.Key.Z)).Where(c => !this.complete.ContainsKey(c)).Distinct()]);
  }

  internal CollisionCell ControllerCell => Rotate(new(this.design.ControllerCell.X, this.design.ControllerCell.Y, this.design.ControllerCell.Z), this.heading);
  internal IReadOnlyList<CollisionCell> ReservedCells => this.reserved;
  internal IReadOnlyList<CollisionCell> ExcavationCells => this.excavation;
  internal IReadOnlyList<CollisionCell> PlacementCells => this.placement;
  internal IReadOnlyList<CollisionCell> ClearanceCells => this.clearance;
  internal IReadOnlyList<CollisionCell> FoundationGroundCells => this.ground;
  internal IReadOnlyDictionary<CollisionCell, Cuboidf[]> CompleteCollision => this.complete;
  /// <summary>
  /// Passes the stored source through GeometrySource again with the same kind and revision.
  /// </summary>
  internal Shape Model() => LargeSingleConstructionAssembly.GeometrySource(this.source, this.design.Kind, this.revision);

  /// <summary>
  /// Returns a clone whose single top element is the anchor, with the model's elements as its
  /// children.
  /// </summary>
  internal static Shape BlockAnchor(Shape model)
  {
    Shape shape = model.Clone();
    shape.Elements = [Anchor(shape.Elements)];
    return shape;
  }

  /// <summary>
  /// Zero-size parent element at (8,0,8) with unit scale and six unset face slots, wrapping the
  /// given elements as its children.
  /// </summary>
  private static ShapeElement Anchor(ShapeElement[] elements) => new()
  {
    Name = "Large block-centre anchor", From = [8, 0, 8], To = [8, 0, 8],
    FacesResolved = new ShapeElementFace[6], Children = elements,
    ScaleX = 1, ScaleY = 1, ScaleZ = 1
  };

  /// <summary>
  /// completedStages ranges from 0 to Steps.Count, and the first completedStages source elements
  /// are taken as the built part, so elements are expected in step order.
  /// </summary>
  internal LargeSingleStageGeometry At(int completedStages)
  {
    if (completedStages < 0 || completedStages > this.design.Steps.Count) throw new ArgumentOutOfRangeException(nameof(completedStages));
    LargeSingleStageGeometry? snapshot = Volatile.Read(ref this.current);
    // This lock-free check is repeated inside the lock because another thread may have stored the
    // same snapshot in the meantime.
    if (snapshot?.CompletedStages == completedStages) return snapshot;
    lock (this.cacheSync)
    {
      snapshot = this.current;
      if (snapshot?.CompletedStages == completedStages) return snapshot;
      // At full completion the constructor's map is reused and nothing is appended; otherwise
      // element completedStages is the next layer.
      IReadOnlyDictionary<CollisionCell, Cuboidf[]> map = completedStages == this.design.Steps.Count ? this.complete
        : this.Map(this.source.Elements.Take(completedStages).ToArray());
      IReadOnlyDictionary<CollisionCell, Cuboidf[]> appended = completedStages == this.design.Steps.Count ? Empty
        : this.Map([this.source.Elements[completedStages]]);
      // Add visual layers without letting later procedural collision replace any of
      // the already-built structure underneath them.
      Dictionary<CollisionCell, Cuboidf[]> upper = map.ToDictionary(p => p.Key, p => p.Value);
      foreach (KeyValuePair<CollisionCell, Cuboidf[]> p in appended)
      {
        // Shared cells keep the built boxes first and the next stage's boxes after them.
        upper[p.Key] = upper.TryGetValue(p.Key, out Cuboidf[]? existing) ? [.. existing, .. p.Value] : p.Value;
      }
      // Ladder cells come only from completed elements whose name starts with ladder-, mapped on
      // their own.
      HashSet<CollisionCell> ladder = this.Map(this.source.Elements.Take(completedStages).Where(e => e.Name.StartsWith("ladder-", StringComparison.Ordinal)).ToArray()).Keys.ToHashSet();
      LargeSingleStageGeometry geometry = new(completedStages, map, appended, new ReadOnlyDictionary<CollisionCell, Cuboidf[]>(upper), ladder);
      // Volatile.Write pairs with the Volatile.Read above, so the lock-free path sees a fully
      // built snapshot.
      Volatile.Write(ref this.current, geometry);
      return geometry;
    }
  }

  private IReadOnlyDictionary<CollisionCell, Cuboidf[]> Map(ShapeElement[] groups)
  {
    if (groups.Length == 0) return Empty;
    // Each call wraps groups in a fresh anchor and passes heading / 2 and, for odd headings, an
    // extra -45; for example, heading 5 passes 2 and -45.
    return new ReadOnlyDictionary<CollisionCell, Cuboidf[]>(LargeStructureCollision.BuildShapeCollisionMap([Anchor(groups)], this.heading / 2, this.heading % 2 == 0 ? 0 : -45));
  }

  /// <summary>
  /// Rotates X and Z by heading × 45° about the origin, rounding away from zero, with Y unchanged.
  /// With heading 2, (1,y,0) becomes (0,y,1); with heading 1, (1,y,0) gives (0.707, 0.707), which
  /// rounds to (1,y,1).
  /// </summary>
  internal static CollisionCell Rotate(CollisionCell cell, int heading)
  {
    if (heading is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(heading));
    double angle = heading * Math.PI / 4d, cos = Math.Cos(angle), sin = Math.Sin(angle);
    return new((int)Math.Round((cell.X * cos) - (cell.Z * sin), MidpointRounding.AwayFromZero), cell.Y,
      (int)Math.Round((cell.X * sin) + (cell.Z * cos), MidpointRounding.AwayFromZero));
  }

  /// <summary>
  /// Adds the cell offset to the origin and keeps its dimension; checked makes an int overflow
  /// throw OverflowException instead of wrapping.
  /// </summary>
  internal static BlockPos World(CollisionCell cell, BlockPos logicalOrigin) => checked(new(logicalOrigin.X + cell.X, logicalOrigin.Y + cell.Y, logicalOrigin.Z + cell.Z, logicalOrigin.dimension));

  /// <summary>
  /// Computed on first read and stored. It is empty for non-stations and revision 0; otherwise it
  /// holds the cells of gate elements whose names LargeStationEnds.Index maps to 0 or more.
  /// </summary>
  internal IReadOnlyList<CollisionCell> EndCells => this.endCells ??= Array.AsReadOnly(this.design.Kind is not LargeSingleStructureKind.Station || this.revision is 0 ? Array.Empty<CollisionCell>() : this.Map(LargeStationGates.Elements(this.source.Elements).Where(e => LargeStationEnds.Index(e.Name) >= 0).ToArray()).Keys.ToArray());

  private IReadOnlyDictionary<CollisionCell, Cuboidf[]> InitialCollision()
  {
    // Non-stations leave gateFrameShape and gateLeafShape null; FinishedCollision never reaches
    // them, since it rejects a nonzero mask for them and returns complete for mask 0.
    if (this.design.Kind != LargeSingleStructureKind.Station) return this.Map(this.source.Elements);
    // The clone becomes the frame shape and Separate returns the leaf shape; their maps seed the
    // caches for closedEnds 3 and mask 0, whose join is the complete map.
    this.gateFrameShape = this.source.Clone();
    this.gateLeafShape = LargeStationGates.Separate(this.gateFrameShape);
    this.gateFrames[3] = this.Map(this.gateFrameShape.Elements);
    this.gateLeaves[0] = this.Map(this.gateLeafShape.Elements);
    return Join(this.gateFrames[3], this.gateLeaves[0]);
  }

  private static IReadOnlyDictionary<CollisionCell, Cuboidf[]> Join(IReadOnlyDictionary<CollisionCell, Cuboidf[]> frame, IReadOnlyDictionary<CollisionCell, Cuboidf[]> leaves)
  {
    // Copies the frame map so the cached inputs stay unchanged; in shared cells the leaf boxes
    // follow the frame boxes.
    Dictionary<CollisionCell, Cuboidf[]> map = frame.ToDictionary(p => p.Key, p => p.Value);
    foreach (KeyValuePair<CollisionCell, Cuboidf[]> p in leaves)
    {
      map[p.Key] = map.TryGetValue(p.Key, out Cuboidf[]? existing) ? [.. existing, .. p.Value] : p.Value;
    }
    return new ReadOnlyDictionary<CollisionCell, Cuboidf[]>(map);
  }

  internal IReadOnlyDictionary<CollisionCell, Cuboidf[]> FinishedCollision(int mask, int closedEnds = 3)
  {
    if (!LargeStationGates.ValidMask(mask) || this.design.Kind is not LargeSingleStructureKind.Station && mask != 0) throw new ArgumentOutOfRangeException(nameof(mask));
    if (!LargeStationGates.ValidMask(closedEnds)) throw new ArgumentOutOfRangeException(nameof(closedEnds));
    // Mask 0 with closedEnds 3 is exactly the constructor's join. Non-station and revision 0
    // requests with mask 0 also return complete, so for them closedEnds makes no difference.
    if (mask == 0 && (closedEnds == 3 || this.design.Kind is not LargeSingleStructureKind.Station || this.revision == 0)) return this.complete;
    var key = (mask, closedEnds);
    if (this.gateBodies.TryGetValue(key, out IReadOnlyDictionary<CollisionCell, Cuboidf[]>? collision)) return collision;
    lock (this.cacheSync)
    {
      // Checked again under the lock so that only one thread builds a missing entry.
      if (this.gateBodies.TryGetValue(key, out collision)) return collision;
      // Frame and leaf maps are cached separately, so each closedEnds or mask value is mapped once
      // and reused across combinations.
      if (!this.gateFrames.TryGetValue(closedEnds, out IReadOnlyDictionary<CollisionCell, Cuboidf[]>? frame))
      {
        Shape selected = this.gateFrameShape!.Clone();
        LargeStationEnds.Apply(selected, closedEnds);
        this.gateFrames.Add(closedEnds, frame = this.Map(selected.Elements));
      }
      if (!this.gateLeaves.TryGetValue(mask, out IReadOnlyDictionary<CollisionCell, Cuboidf[]>? leaves))
      {
        Shape selected = this.gateLeafShape!.Clone();
        LargeStationGates.Apply(selected, mask);
        this.gateLeaves.Add(mask, leaves = this.Map(selected.Elements));
      }
      collision = Join(frame, leaves);
      this.gateBodies[key] = collision;
      return collision;
    }
  }

  internal IReadOnlyDictionary<CollisionCell, Cuboidf[]> GateSelection(int gate, int mask)
  {
    if (this.design.Kind is not LargeSingleStructureKind.Station || gate is < 0 or >= 2 || !LargeStationGates.ValidMask(mask)) throw new ArgumentOutOfRangeException();
    // The key keeps only this gate's bit of mask: gate 1 with mask 3 gives (1, 2) and with mask 1
    // gives (1, 0), so the other gate's state never splits the cache.
    var key = (gate, mask & 1 << gate);
    // The lock is reentrant, so calls made while FinishedSelection already holds cacheSync do not
    // deadlock.
    lock (this.cacheSync)
    {
      if (!this.gateTargets.TryGetValue(key, out IReadOnlyDictionary<CollisionCell, Cuboidf[]>? target))
      {
        target = this.Map(LargeStationGates.Selections(gate, mask, this.revision is not 0));
        this.gateTargets.Add(key, target);
      }
      return target;
    }
  }

  /// <summary>
  /// Union of each gate's selection cells with its bit clear (mask 0) and set (mask 3), cached on
  /// first read for stations; non-stations get an empty list.
  /// </summary>
  internal IReadOnlyList<CollisionCell> GateCells => this.design.Kind is not LargeSingleStructureKind.Station ? Array.Empty<CollisionCell>()
    : this.gateCells ??= Array.AsReadOnly(Enumerable.Range(0, 2).SelectMany(g => this.GateSelection(g, 0).Keys.Concat(this.GateSelection(g, 3).Keys)).Distinct().ToArray());

  internal int PickGate(CollisionCell cell, Vec3d localHit, int mask)
  {
    if (this.design.Kind is not LargeSingleStructureKind.Station || !LargeStationGates.ValidMask(mask)) return -1;
    // Gate 0 is tested before gate 1, so where both contain the hit, gate 0 wins; -1 means no
    // gate, a non-station or an invalid mask.
    for (int g = 0; g < 2; g++)
    {
      if (this.GateSelection(g, mask).TryGetValue(cell, out Cuboidf[]? boxes) && ConstructionInteractionGeometry.Contains(boxes, localHit)) return g;
    }
    return -1;
  }

  internal Cuboidf[] FinishedSelection(CollisionCell cell, int mask, int closedEnds = 3)
  {
    // An invalid mask or closedEnds throws here, through FinishedCollision.
    IReadOnlyDictionary<CollisionCell, Cuboidf[]> collision = this.FinishedCollision(mask, closedEnds);
    if (this.design.Kind is not LargeSingleStructureKind.Station) return collision.GetValueOrDefault(cell) ?? Array.Empty<Cuboidf>();
    var key = (mask, closedEnds);
    // Station selections are the finished collision with both gates' selection boxes appended
    // after it, cached per (mask, closedEnds); a cell with no boxes yields an empty array.
    if (this.gateSelections.TryGetValue(key, out IReadOnlyDictionary<CollisionCell, Cuboidf[]>? cached)) return cached.GetValueOrDefault(cell) ?? Array.Empty<Cuboidf>();
    lock (this.cacheSync)
    {
      if (this.gateSelections.TryGetValue(key, out cached)) return cached.GetValueOrDefault(cell) ?? Array.Empty<Cuboidf>();
      Dictionary<CollisionCell, Cuboidf[]> map = collision.ToDictionary(p => p.Key, p => p.Value);
      for (int g = 0; g < 2; g++)
      {
        foreach (KeyValuePair<CollisionCell, Cuboidf[]> p in this.GateSelection(g, mask))
        {
          map[p.Key] = map.TryGetValue(p.Key, out Cuboidf[]? existing) ? [.. existing, .. p.Value] : p.Value;
        }
      }
      cached = new ReadOnlyDictionary<CollisionCell, Cuboidf[]>(map);
      this.gateSelections[key] = cached;
      return cached.GetValueOrDefault(cell) ?? Array.Empty<Cuboidf>();
    }
  }
}
