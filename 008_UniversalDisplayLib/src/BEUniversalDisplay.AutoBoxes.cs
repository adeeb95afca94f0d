/*
 * Builds per-cell selection and collision boxes for a display that can reach beyond its own block,
 * and writes one stored slot's tooltip text. AutoBoxesMeasureTurned measures the model's fixed
 * parts, panes and solid boxes, turns them by the mesh angle and cuts them into cells, then swaps
 * in a new autoLayout. Item boxes are kept separately in _itemCells by SetItemCells, which
 * notifies other displays whose cells changed. On the server, SyncFillers places filler blocks
 * over every covered cell, and ScheduleItemFillerCheck resyncs them later when item cells drift.
 * Other displays reaching into this cell are found by Guests and cached until GuestsChanged clears
 * the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UniversalDisplayLib.Reach;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

#nullable disable

namespace UniversalDisplayLib;

public partial class BEUniversalDisplay : BlockEntityContainer, ITexPositionSource, IAutoBoxesOwner, IAutoBoxesPartOfOwner {

  /// <summary>
  /// Perishable stacks use the shelf's compact perishable line; other stacks use their contained
  /// custom name or, failing that, the plain stack name. A temperature line may follow.
  /// </summary>
  private void AppendStoredItemInfo(StringBuilder dsc, ItemSlot slot, float perishRate) {
    ItemStack stack = slot.Itemstack;
    // An empty slot, or a stack without a collectible, adds nothing.
    if (stack?.Collectible == null) return;

    TransitionableProperties[] props = stack.Collectible.GetTransitionableProperties(
      Api.World, stack, null);

    if (props != null && props.Length > 0) {
      // For example, a container perish rate of 0.2 gives (1 − 0.2 − 0.5) × 3 = 0.9. Rates of 0.5
      // or more clamp to 0, and rates of about 0.17 or less clamp to 1.
      float hours = GameMath.Clamp((1f - container.GetPerishRate() - 0.5f) * 3f, 0f, 1f);
      dsc.Append(BlockEntityShelf.PerishableInfoCompact(Api, slot, hours, true));
    } else {
      dsc.AppendLine(stack.Collectible
        .GetCollectibleInterface<IContainedCustomName>()?.GetContainedInfo(slot)
        ?? stack.GetName());
    }

    // Only stacks carrying a "temperature" attribute tree get this line, rounded to whole degrees.
    if (stack.Attributes?.GetTreeAttribute("temperature") != null) {
      float c = stack.Collectible.GetTemperature(Api.World, stack);
      dsc.AppendLine(Lang.Get("Temperature: {0}°C", (int)Math.Round(c)));
    }
  }

  // ------------------------------------------------------------ AutoBoxes

  /// Is this box a hidden part, however many guest prefixes it sits under?
  public static bool IsHiddenPartBox(string id) {
    // Peels one guest layer per pass by dropping everything up to the first colon after the
    // prefix. For example, GuestBoxPrefix + "a:" + HiddenPartBoxPrefix + "0" is reduced to
    // HiddenPartBoxPrefix + "0" and returns true. A guest prefix with no colon returns false.
    while (id != null && id.StartsWith(GuestBoxPrefix, StringComparison.Ordinal)) {
      int colon = id.IndexOf(':', GuestBoxPrefix.Length);
      if (colon < 0) return false;
      id = id[(colon + 1)..];
    }
    return id != null && id.StartsWith(HiddenPartBoxPrefix, StringComparison.Ordinal);
  }

  /// Measures the model's parts and panes at the current angle and cuts them
  /// into per-cell selection and collision boxes.
  private void AutoBoxesMeasureTurned() {
    // With no API or block nothing is measured, and the previous layout stays in place.
    if (Api == null || Block == null) return;
    Block measured = MeasuredBlock();
    var parts = new List<(Cuboidf box, string id)>();
    FrameBoxGroup[] frames = SurfaceBehavior?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
    // A frame group with no entry in paneStates counts as shut.
    bool[] open = paneStates ?? Array.Empty<bool>();
    // PaneBoxes.For receives one open animation per frame group. A null result means the shape
    // could not be split, so the whole model becomes the single box "part0".
    PaneBoxes pb = PaneBoxes.For(Api, measured?.Shape,
      Enumerable.Range(0, frames.Length).Select(i => OpenAnimFor(i)).ToArray());

    if (pb == null) {
      Cuboidf whole = AutoBoxesMeasure.FromModel(Api, measured, false);
      if (whole != null) parts.Add((whole, "part0"));
    } else {
      for (int i = 0; i < pb.Fixed.Length; i++)
        parts.Add((pb.Fixed[i], PartBoxPrefix + i));
      for (int i = 0; i < frames.Length; i++) {
        // A pane uses its open box only when it is open and its group is not BoxStaysShut. If no
        // open box was measured, the shut box is used instead.
        Cuboidf pane = i < open.Length && open[i] && !frames[i].BoxStaysShut
          ? (pb.Open[i] ?? pb.Shut[i])
          : pb.Shut[i];
        if (pane != null) parts.Add((pane, "pane" + i));
      }
    }

    var layout = new AutoLayout();
    var selection = new Dictionary<(int, int, int), List<Cuboidf>>();
    var collision = new Dictionary<(int, int, int), List<Cuboidf>>();

    // Each part is turned, then cut into cells. The selection entry for a cell holds
    // AutoBoxes.Whole of the entire turned part, tagged with the part id, while the collision
    // entry holds only the piece cut into that cell.
    foreach (var (box, id) in parts) {
      Cuboidf turned = Turned(box);
      foreach (var (cell, piece) in AutoBoxes.Cut(turned)) {
        if (!selection.TryGetValue(cell, out var sel))
          selection[cell] = sel = new List<Cuboidf>();
        if (!collision.TryGetValue(cell, out var col))
          collision[cell] = col = new List<Cuboidf>();
        sel.Add(new CuboidfWithId(AutoBoxes.Whole(turned, cell)) { Id = id });
        col.Add(piece);
      }
    }

    // Solid boxes get hidden-part ids numbered in order (HiddenPartBoxPrefix + 0, + 1, …).
    // IsHiddenPartBox recognises them, but they still enter both selection and collision.
    int solid = 0;
    foreach (Cuboidf box in pb?.Solid ?? Array.Empty<Cuboidf>()) {
      Cuboidf turned = Turned(box);
      string id = HiddenPartBoxPrefix + solid++;
      foreach (var (cell, piece) in AutoBoxes.Cut(turned)) {
        if (!selection.TryGetValue(cell, out var sel))
          selection[cell] = sel = new List<Cuboidf>();
        sel.Add(new CuboidfWithId(AutoBoxes.Whole(turned, cell)) { Id = id });
        if (!collision.TryGetValue(cell, out var col))
          collision[cell] = col = new List<Cuboidf>();
        col.Add(piece);
      }
    }

    foreach (var pair in selection) layout.Selection[pair.Key] = pair.Value.ToArray();
    foreach (var pair in collision) layout.Collision[pair.Key] = pair.Value.ToArray();

    // The layout is replaced whole, never edited. Both the old and the new layout go to TellHosts,
    // so displays at cells that were left as well as cells newly covered drop their guest caches.
    var previous = autoLayout;
    autoLayout = layout;
    InvalidateBoxes();
    TellHosts(previous, layout);
  }

  private Cuboidf Turned(Cuboidf box) => TurnedBy(box, MeshAngleRad);

  /// Rotates a box about the block's vertical centre line and orders its corners.
  private static Cuboidf TurnedBy(Cuboidf box, float angle) {
    // Angle zero skips the rotation. Rotating can swap corners (a box spanning x 0..1 turned by π
    // about 0.5 comes back with X1 = 1, X2 = 0), so min and max are rebuilt.
    Cuboidf span = angle == 0 ? box
      : box.RotatedCopyRad(0f, angle, 0f, new Vec3d(0.5, 0, 0.5));
    return new Cuboidf(Math.Min(span.X1, span.X2), Math.Min(span.Y1, span.Y2), Math.Min(span.Z1, span.Z2),
                       Math.Max(span.X1, span.X2), Math.Max(span.Y1, span.Y2), Math.Max(span.Z1, span.Z2));
  }

  /// The block the model's measured off: its shape without the surface elements.
  private Block MeasuredBlock() => MeasuredBlockOf(Block);

  /// <summary>
  /// Returns the block itself when it has no shape or no surface element names. Otherwise it
  /// returns a new Block holding only the code and a cloned shape whose IgnoreElements also lists
  /// those names, so measuring skips them and the real block's shape stays unchanged.
  /// </summary>
  private static Block MeasuredBlockOf(Block block) {
    BlockBehaviorDisplaySurfaces surfaces =
      block?.GetBehavior<BlockBehaviorDisplaySurfaces>();
    string[] names = surfaces?.SurfaceElementNames ?? Array.Empty<string>();
    if (block?.Shape == null || names.Length == 0) return block;

    var shape = block.Shape.Clone();
    shape.IgnoreElements = (shape.IgnoreElements ?? Array.Empty<string>())
      .Concat(names).Distinct().ToArray();
    return new Block { Code = block.Code, Shape = shape };
  }

  /// Every cell a display of this type covers at an angle with all panes shut,
  /// relative to its own position.
  public static HashSet<(int, int, int)> ShutCells(ICoreAPI api, Block block,
                                                   float angle) {
    // Seeding with the anchor means the result is never empty.
    var shut = new HashSet<(int, int, int)> {(0, 0, 0)}; // its own anchor
    Block measured = MeasuredBlockOf(block);
    FrameBoxGroup[] frames = block?.GetBehavior<BlockBehaviorDisplaySurfaces>()
      ?.FrameBoxGroups ?? Array.Empty<FrameBoxGroup>();
    // AnimOpen is only passed through to build PaneBoxes, with null becoming "". Only shut pane
    // boxes are cut below, so cells an open pane would reach are not included.
    PaneBoxes pb = PaneBoxes.For(api, measured?.Shape,
      frames.Select(g => g.AnimOpen ?? "").ToArray());
    // FromModel can return null; null spans are skipped in the loop.
    IEnumerable<Cuboidf> shutSpans = pb != null
      ? pb.Fixed.Concat(pb.Solid).Concat(pb.Shut)
      : new[] {AutoBoxesMeasure.FromModel(api, measured, false)};
    foreach (Cuboidf span in shutSpans ?? Enumerable.Empty<Cuboidf>())
      if (span != null)
        foreach (var cell in AutoBoxes.Cut(TurnedBy(span, angle)).Keys)
          shut.Add(cell);
    return shut;
  }

  /// <summary>
  /// The cell set is cached per block id and mesh angle and recomputed when either changes. The
  /// queried cell is tested as an offset from Pos.
  /// </summary>
  public bool IsPartOfOwner(BlockPos cell) {
    if (Api == null || Block == null) return false;
    var cache = ownCells;
    int type = Block.Id;
    if (cache.type != type || cache.angle != MeshAngleRad || cache.cells == null)
      ownCells = cache = (type, MeshAngleRad, ShutCells(Api, Block, MeshAngleRad));
    return cache.cells.Contains(
      (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z));
  }

  /// <summary>
  /// Runs only on the server.
  /// </summary>
  public void MatchFillerLight() {
    if (Api?.Side == EnumAppSide.Server)
      PartOfOwnerLight.Match(Api.World, Pos, this, autoHeld);
  }

  /// <summary>
  /// Reads autoLayout once, so a layout swap during enumeration cannot mix two layouts. The anchor
  /// cell is left out, and every other cell is returned as an absolute position.
  /// </summary>
  public IEnumerable<BlockPos> CoveredCells() {
    var layout = autoLayout;
    foreach (var cell in layout.Selection.Keys.Union(layout.Collision.Keys))
      if (cell != (0, 0, 0)) yield return Pos.AddCopy(cell.Item1, cell.Item2, cell.Item3);
  }

  /// <summary>
  /// On the server the fillers are then synced so they follow the newly measured cells.
  /// </summary>
  public void AutoBoxesAngleChanged() {
    AutoBoxesMeasureTurned();
    if (Api?.Side == EnumAppSide.Server) SyncFillers();
  }

  public Cuboidf[] AutoBoxesAt(BlockPos cell) {
    var key = (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z);
    // The own cell gets only the layout's boxes; other cells add the items'.
    Cuboidf[] layoutBoxes = autoLayout.Selection.TryGetValue(key, out var found)
      ? found : Array.Empty<Cuboidf>();
    // The anchor gets layout boxes only. When one of the two sets is empty, the other array is
    // returned without copying.
    if (key == (0, 0, 0)) return layoutBoxes;
    var itemCells = ItemBoxesIn(key);
    return itemCells.Length == 0 ? layoutBoxes
      : layoutBoxes.Length == 0 ? itemCells
      : layoutBoxes.Concat(itemCells).ToArray();
  }

  /// The item boxes in the cell at `key`, rebuilding them first when possible.
  private Cuboidf[] ItemBoxesIn((int x, int y, int z) key) {
    // Rebuilds only when regenDepth is zero and rebuilding is allowed here; otherwise the last
    // recorded boxes are returned.
    if (regenDepth == 0 && CanRebuildBoxesHere()) GetSelectionBoxes();
    return _itemCells.TryGetValue(key, out Cuboidf[] cells)
      ? cells : Array.Empty<Cuboidf>();
  }

  private static Cuboidf Ordered(Cuboidf b) =>
    new Cuboidf(Math.Min(b.X1, b.X2), Math.Min(b.Y1, b.Y2), Math.Min(b.Z1, b.Z2),
                Math.Max(b.X1, b.X2), Math.Max(b.Y1, b.Y2), Math.Max(b.Z1, b.Z2));

  /// Boxes may be rebuilt only once the display and its inventory are set up,
  /// and on the client only on the main thread.
  private bool CanRebuildBoxesHere() =>
    Api != null && inv?.Api != null
      && (capi == null || Environment.CurrentManagedThreadId == RuntimeEnv.MainThreadId);

  /// Records the items' boxes per cell, tells neighbouring displays whose
  /// cells changed, and schedules a filler check when the occupied cells change.
  /// The dictionary is swapped whole, never edited in place.
  private void SetItemCells(List<(Cuboidf Ordered, Cuboidf Box)> items) {
    // Cells are cut from the ordered first box, but each cell stores AutoBoxes.Whole of the
    // ordered Box. The id comes from Box first, then from the first box.
    var boxesByCell = new Dictionary<(int, int, int), List<Cuboidf>>();
    foreach (var entry in items) {
      string id = (entry.Box as CuboidfWithId)?.Id ?? (entry.Item1 as CuboidfWithId)?.Id;
      Cuboidf box = Ordered(entry.Box);
      foreach (var cell in AutoBoxes.Cut(Ordered(entry.Item1)).Keys) {
        // Item boxes in the anchor cell are never recorded.
        if (cell == (0, 0, 0))
          continue; // the display's own cell
        if (!boxesByCell.TryGetValue(cell, out var boxes))
          boxesByCell[cell] = boxes = new List<Cuboidf>();
        boxes.Add(new CuboidfWithId(AutoBoxes.Whole(box, cell)) { Id = id });
      }
    }
    var previous = _itemCells;
    var built = boxesByCell.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    _itemCells = built;

    // Occupancy compares only which cells are used, not the boxes inside them.
    bool occupancyChanged = !previous.Keys.ToHashSet()
      .SetEquals(built.Keys);

    var accessor = Api?.World?.BlockAccessor;
    if (accessor != null && Pos != null)
      foreach (var key in previous.Keys.Union(built.Keys)) {
        var (x, y, z) = key;
        previous.TryGetValue(key, out Cuboidf[] before);
        built.TryGetValue(key, out Cuboidf[] after);
        if (SameItemCellBoxes(before, after)) continue;
        if (accessor.GetBlockEntity(Pos.AddCopy(x, y, z))
            is BEUniversalDisplay neighbour && neighbour != this)
          neighbour.GuestsChanged();
      }

    if (occupancyChanged && Api?.Side == EnumAppSide.Server)
      ScheduleItemFillerCheck();
  }

  private static bool SameItemCellBoxes(Cuboidf[] before, Cuboidf[] after) {
    // Reference equality covers two nulls. Otherwise ids and corners are compared in order, so the
    // same boxes in a different order count as changed.
    if (before == after) return true;
    if (before == null || after == null || before.Length != after.Length) return false;
    for (int i = 0; i < before.Length; i++) {
      Cuboidf x = before[i], y = after[i];
      if (((x as CuboidfWithId)?.Id != (y as CuboidfWithId)?.Id)
          || x.X1 != y.X1 || x.Y1 != y.Y1 || x.Z1 != y.Z1
          || x.X2 != y.X2 || x.Y2 != y.Y2 || x.Z2 != y.Z2) return false;
    }
    return true;
  }

  /// Places or removes filler blocks so they match the covered cells.
  private void SyncFillers() {
    // Refreshes _itemCells first, then syncs fillers to the union of layout and item cells. The
    // item cells used are remembered so that ScheduleItemFillerCheck can detect drift.
    if (Api?.Side != EnumAppSide.Server) return;
    GetSelectionBoxes();
    HashSet<(int, int, int)> itemCells = _itemCells.Keys.ToHashSet();
    List<(int, int, int)> cells = autoLayout.Selection.Keys
      .Union(autoLayout.Collision.Keys)
      .Union(itemCells)
      .ToList();
    autoHeld = AutoBoxes.Sync(Api.World, Pos, cells, autoHeld);
    _itemCellsSynced = itemCells;
    MatchFillerLight();
  }

  /// Queues one delayed check that resyncs the fillers when the item cells
  /// no longer match the last sync.
  private void ScheduleItemFillerCheck() {
    // The queued flag merges repeated calls into one pending callback. It is cleared before the
    // work runs, so a change during the check can queue another.
    if (Api?.Side != EnumAppSide.Server || _fillerCheckQueued || _removed) return;
    _fillerCheckQueued = true;
    RegisterDelayedCallback(_ => {
      _fillerCheckQueued = false;
      if (_removed) return;
      GetSelectionBoxes();
      if (!_itemCells.Keys.ToHashSet().SetEquals(_itemCellsSynced)) SyncFillers();
    }, 50);
  }

  public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) {
    base.MarkDirty(redrawOnClient, skipPlayer);
    // Every server-side MarkDirty queues a filler check.
    if (Api?.Side == EnumAppSide.Server) ScheduleItemFillerCheck();
  }

  /// Rebuilds the boxes of every non-empty display on the server once item
  /// sizes have changed.
  public static void ItemSizesChanged() {
    // Any live instance serves only to reach the API; with none, nothing happens. The work runs on
    // the main thread and skips removed or empty displays.
    BEUniversalDisplay any = LiveServerInstances.Keys.FirstOrDefault();
    if (any?.Api == null) return;
    any.Api.Event.EnqueueMainThreadTask(() => {
      foreach (BEUniversalDisplay display in LiveServerInstances.Keys) {
        if (display._removed || display.inv.Empty) continue;
        display.InvalidateBoxes();
        display.ScheduleItemFillerCheck();
      }
    }, "universaldisplaylib-itemsizes");
  }

  /// <summary>
  /// Collision comes from the layout alone; item boxes add no collision here.
  /// </summary>
  public Cuboidf[] AutoCollisionAt(BlockPos cell) =>
    autoLayout.Collision.TryGetValue(
      (cell.X - Pos.X, cell.Y - Pos.Y, cell.Z - Pos.Z),
      out Cuboidf[] boxes) ? boxes : Array.Empty<Cuboidf>();

  /// Nearby displays whose boxes reach into this display's cell; cached until
  /// `GuestsChanged`.
  private BEUniversalDisplay[] Guests() {
    // A null cache means not yet scanned. The scan covers the 44 positions of a 3 × 5 × 3
    // neighbourhood, excluding this block.
    BEUniversalDisplay[] found = guests;
    if (found != null) return found;
    var accessor = Api?.World?.BlockAccessor;
    if (accessor == null || Pos == null) return Array.Empty<BEUniversalDisplay>();
    var list = new List<BEUniversalDisplay>();
    for (int dy = -2; dy <= 2; dy++)
      for (int dx = -1; dx <= 1; dx++)
        for (int dz = -1; dz <= 1; dz++) {
          if (dx == 0 && dy == 0 && dz == 0) continue;
          var other = accessor.GetBlockEntity(Pos.AddCopy(dx, dy, dz)) as BEUniversalDisplay;
          if (other == null || other._removed) continue;
          // A neighbour is rebuilt first only while regenDepth is below 2.
          if (regenDepth < 2 && other.CanRebuildBoxesHere()) other.GetSelectionBoxes();
          if (other.AutoBoxesAt(Pos).Length != 0 || other.AutoCollisionAt(Pos).Length != 0)
            list.Add(other);
        }
    found = list.ToArray();
    guests = found;
    return found;
  }

  /// <summary>
  /// Clears the cache and invalidates this display's own boxes, so the next query scans again.
  /// </summary>
  public void GuestsChanged() {
    guests = null;
    InvalidateBoxes();
  }

  private void TellHosts(params AutoLayout[] layouts) {
    var accessor = Api?.World?.BlockAccessor;
    if (accessor == null || Pos == null) return;
    var cells = new HashSet<(int, int, int)>();
    foreach (var layout in layouts) {
      // The previous layout may be null, for example on the first measurement.
      if (layout == null) continue;
      cells.UnionWith(layout.Selection.Keys);
      cells.UnionWith(layout.Collision.Keys);
    }
    foreach (var cell in cells) {
      var (x, y, z) = cell;
      if (cell == (0, 0, 0)) continue;
      if (accessor.GetBlockEntity(Pos.AddCopy(x, y, z))
          is BEUniversalDisplay host && host != this)
        host.GuestsChanged();
    }
  }

}
