/*
 * Decides which vanilla container and mold-rack blocks may be used as furniture modules in a large
 * cabin layout, and supplies their boxes, heights, sounds, inventory settings and meshes. Stacks
 * and stored block codes pass several gates before Resolve returns a block: a character whitelist,
 * exact block and bag types, a declared type with a shape, and in-bounds boxes. The box helpers
 * mirror native boxes to face the opposite way, and Mesh and MeshRotation add the matching 180
 * degree turn. The stacking helpers add up the heights of stackable modules below a level in a
 * cell, and FitsNeighbours uses those heights to reject vertical overlap with nearby modules on
 * the same deck.
 */
using System.Linq;
using System.Text.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeContainerFurniture {
  internal const string TypeKey = "containerType";

  /// <summary>
  /// Accepts 3 to 128 characters of lowercase letters, digits, ':', '-' or '/', and needs a colon,
  /// so "game:chest-east" passes while "Chest" fails on both case and the missing colon.
  /// </summary>
  internal static bool ValidCode(string code) => code != null && code.Length is > 2 and <= 128 && code.Contains(':') &&
                                        code.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or ':' or '-' or '/');

  internal static bool ValidType(string type) => type != null && type.Length is > 0 and <= 64 &&
                                        type.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');

  /// <summary>
  /// Compares exact runtime types, so subclasses of these blocks are rejected; a null block gives
  /// false.
  /// </summary>
  internal static bool Supported(Block block) => block?.GetType() == typeof(BlockGenericTypedContainer) ||
                                  block?.GetType() == typeof(BlockLabeledChest) ||
                                  block?.GetType() == typeof(BlockCrate);

  internal static bool NativeBag(IHeldBag bag) => bag?.GetType() == typeof(CollectibleBehaviorHeldBag) ||
                                                  bag?.GetType() == typeof(CollectibleBehaviorBoatableGenericTypedContainer) ||
                                                  bag?.GetType() == typeof(CollectibleBehaviorBoatableCrate);

  /// <summary>
  /// Every gate must pass: supported block, storage module, declared type, native bag, and a slot
  /// count from 1 to 256, so a bag that reports 0 slots is rejected.
  /// </summary>
  internal static bool IsContainer(ItemStack stack) {
    Block block = stack?.Block;
    if (block == null || !Supported(block) || !SmallCabinModules.IsStorage(stack) || !SupportsType(block, Type(stack))) return false;
    IHeldBag bag = stack.Collectible.GetCollectibleInterface<IHeldBag>();
    if (bag == null || !NativeBag(bag)) return false;
    int slots = bag.GetQuantitySlots(stack);
    return slots is > 0 and <= 256;
  }
  /// <summary>
  /// Falls back from the stack's own "type" to the crate's default type (empty if missing, which
  /// ValidType then rejects), or else the block's "defaultType", or "normal-generic".
  /// </summary>
  internal static string Type(ItemStack stack) => stack.Attributes.GetString("type", stack.Block is BlockCrate crate
      ? crate.Props?.DefaultType ?? "" : stack.Block.Attributes?["defaultType"].AsString("normal-generic") ?? "normal-generic");

  /// <summary>
  /// Builds a one-item stack with the requested type so stored codes face the same checks as held
  /// stacks. Returns null on any failure, including an unknown code that resolves to id 0.
  /// </summary>
  internal static Block Resolve(ICoreAPI api, string code, string type) {
    if (!ValidCode(code) || !ValidType(type)) return null;
    Block block = api.World.GetBlock(new AssetLocation(code));
    if (block == null || block.Id == 0) return null;
    ItemStack stack = new(block, 1);
    stack.Attributes.SetString("type", type);
    return IsContainer(stack) && Fits(block, type) ? block : null;
  }

  private static bool SupportsType(Block block, string type) {
    if (!ValidType(type)) return false;
    // A crate must list the type and give it a base shape; other containers must list it in
    // "game"-domain "types" and give a non-blank per-type shape path.
    if (block is BlockCrate crate) return crate.Props?.Types?.Contains(type) == true && crate.Props[type]?.Shape?.Base != null;
    return block.Attributes?["types"].AsArray<string>(null, "game")?.Contains(type) == true &&
           !string.IsNullOrWhiteSpace(block.Attributes?["shape"]?[type].AsString(null));
  }

  /// <summary>
  /// Prefers per-type boxes, then collision boxes, then selection boxes, and ends with an empty
  /// array.
  /// </summary>
  private static Cuboidf[] NativeBoxes(Block block, string type) =>
    block.Attributes?["collisionSelectionBoxes"]?[type]?.AsObject<Cuboidf[]>(null) ??
    block.CollisionBoxes ?? block.SelectionBoxes ?? [];

  /// <summary>
  /// Mirrors X and Z about the block centre, the same as a 180 degree turn: a box spanning X 0.1 to
  /// 0.4 becomes 0.6 to 0.9, and Y is kept.
  /// </summary>
  private static Cuboidf[] FrontBoxes(Cuboidf[] boxes) => boxes.Select(b => new Cuboidf(
    1f - b.X2, b.Y1, 1f - b.Z2, 1f - b.X1, b.Y2, 1f - b.Z1)).ToArray();
  internal static Cuboidf[] Boxes(Block block, string type) => FrontBoxes(NativeBoxes(block, type));

  /// <summary>
  /// Same fallback as NativeBoxes, except selection boxes come before collision boxes.
  /// </summary>
  internal static Cuboidf[] SelectionBoxes(Block block, string type) {
    Cuboidf[] boxes = block.Attributes?["collisionSelectionBoxes"]?[type]?.AsObject<Cuboidf[]>(null) ??
      block.SelectionBoxes ?? block.CollisionBoxes ?? [];
    return FrontBoxes(boxes);
  }

  internal static double Height(Block block, string type) => NativeBoxes(block, type).Max(b => b.Y2);

  /// <summary>
  /// Tries the per-type typed sound first, then the plain key as a string or as an object with
  /// "path", and returns null if nothing is found. A path without the "sounds/" prefix gets it, so
  /// "game:block/chestopen" becomes "game:sounds/block/chestopen".
  /// </summary>
  internal static string Sound(ItemStack stack, bool opening) {
    string key = opening ? "openSound" : "closeSound";
    JsonObject attributes = stack.Block?.Attributes;
    string path = attributes?[opening ? "typedOpenSound" : "typedCloseSound"]?[Type(stack)].AsString(null);
    if (string.IsNullOrWhiteSpace(path))
      path = attributes?[key].AsString(null) ?? attributes?[key]?["path"].AsString(null);
    if (string.IsNullOrWhiteSpace(path)) return null;
    AssetLocation location = new(path);
    if (!location.Path.StartsWith("sounds/", global::System.StringComparison.Ordinal)) location.Path = "sounds/" + location.Path;
    return location.ToString();
  }

  /// <summary>
  /// One above the highest stackable level already in the cell, or 0 when there is none; with
  /// levels 0 and 1 taken it gives 2.
  /// </summary>
  internal static int NextLevel(
      System.Collections.Generic.IReadOnlyList<LargeHouseModulePlacement> layout,
      LargeHouseCell cell) => layout.Where(m => m.Cell == cell && Stackable(m.Kind))
      .Select(m => m.Level + 1).DefaultIfEmpty(0).Max();
  internal static bool Stackable(LargeHouseModuleKind kind) => kind is LargeHouseModuleKind.Container or
      LargeHouseModuleKind.MoldRack;
  /// <summary>
  /// Mold racks count only as the exact vanilla type from the "game" domain.
  /// </summary>
  internal static bool Stackable(ItemStack stack) => IsContainer(stack) ||
      stack?.Block?.GetType() == typeof(BlockMoldRack) && stack.Block.Code?.Domain == "game";
  /// <summary>
  /// A mold rack's height is the top of its collision or selection boxes, or 1 when it has none.
  /// </summary>
  internal static double StackHeight(Block block, string type) => block.GetType() == typeof(BlockMoldRack)
      ? (block.CollisionBoxes ?? block.SelectionBoxes ?? []).Select(b => b.Y2).DefaultIfEmpty(1).Max()
      : Height(block, type);
  /// <summary>
  /// Gives null for other kinds, for unresolvable codes, and for a mold-rack code whose block is
  /// some other type.
  /// </summary>
  internal static Block StackBlock(ICoreAPI api, LargeHouseModulePlacement module) => module.Kind switch {
    LargeHouseModuleKind.Container => Resolve(api, module.BlockCode, module.ContainerType),
    LargeHouseModuleKind.MoldRack when module.BlockCode != null =>
      api.World.GetBlock(new AssetLocation(module.BlockCode)) as BlockMoldRack,
    _ => null
  };
  /// <summary>
  /// Caps the stack clearance at 2 blocks, even where the layout allows more.
  /// </summary>
  internal static double StackClearance(LargeHouseCell cell) => System.Math.Min(2d, LargeHouseLayout.Clearance(cell));
  /// <summary>
  /// Adds the heights of stackable modules in the cell below the given level; the default of 1
  /// counts only level 0. Two chests 0.875 high at levels 0 and 1 give 1.75 for level 2, and
  /// unresolvable modules add nothing.
  /// </summary>
  internal static double SupportHeight(
      System.Collections.Generic.IReadOnlyList<LargeHouseModulePlacement> layout, ICoreAPI api,
      LargeHouseCell cell, int level = 1) {
    double height = 0;
    foreach (LargeHouseModulePlacement module in layout)
      if (module.Cell == cell && module.Level < level && Stackable(module.Kind) && StackBlock(api, module) is { } block)
        height += StackHeight(block, module.ContainerType);
    return height;
  }
  /// <summary>
  /// Needs 1 to 128 finite boxes inside the unit cube, each with a positive extent on every axis.
  /// </summary>
  internal static bool Fits(Block block, string type) {
    Cuboidf[] boxes = NativeBoxes(block, type);
    return boxes.Length is > 0 and <= 128 && boxes.All(b => b != null && float.IsFinite(b.X1) &&
      float.IsFinite(b.X2) && float.IsFinite(b.Y1) && float.IsFinite(b.Y2) && float.IsFinite(b.Z1) &&
      float.IsFinite(b.Z2) && b.X1 >= 0 && b.X2 <= 1 && b.Z1 >= 0 && b.Z2 <= 1 && b.Y1 >= 0 && b.Y2 <= 1 &&
      b.X1 < b.X2 && b.Y1 < b.Y2 && b.Z1 < b.Z2);
  }

  /// <summary>
  /// Checks the vertical span from bottom to top against other modules on the same deck whose
  /// footprints overlap this one horizontally.
  /// </summary>
  internal static bool FitsNeighbours(
      ICoreAPI api, System.Collections.Generic.IReadOnlyList<LargeHouseModulePlacement> layout,
      LargeHouseCell cell, int rotation, LargeHouseModuleKind kind, double bottom, double top,
      float width, float depth) {
    LargeHouseCell[] cells = LargeHouseLayout.Footprint(cell, rotation, kind == LargeHouseModuleKind.Bed).ToArray();
    foreach (LargeHouseModulePlacement other in layout) {
      // Skips modules in the same cell and in cells that take wall mounts.
      if (other.Cell == cell || LargeHouseWallFixtures.CanMount(other.Cell)) continue;
      // Footprints overlap when the centre distances are under half the summed widths and depths;
      // the 1e-7 margin keeps edges that only touch from counting.
      if (other.Cell.Deck != cell.Deck ||
        !LargeHouseLayout.Footprint(other.Cell, other.Rotation, other.Kind == LargeHouseModuleKind.Bed).Any(c =>
          cells.Any(p =>
            global::System.Math.Abs(LargeHouseLayout.X(p) - LargeHouseLayout.X(c)) <
              (width + other.Width) / 2 - 1e-7 &&
            global::System.Math.Abs(LargeHouseLayout.Z(p) - LargeHouseLayout.Z(c)) <
              (depth + other.Depth) / 2 - 1e-7)))
        continue;
      // The other module's base: 1 for a bloomery chimney, its stack support height if it is
      // upper, otherwise the floor.
      double plane = other.Kind == LargeHouseModuleKind.BloomeryChimney ? 1 :
        other.Upper ? SupportHeight(layout, api, other.Cell, other.Level) : 0;
      // Defaults to a full block; seats use their item boxes, containers their typed height, and
      // other blocks their box tops.
      double occupied = 1;
      if (other.Kind == LargeHouseModuleKind.Seat && LargeSeatFurniture.Resolve(api, other.ItemCode) is { } item)
        occupied = LargeSeatFurniture.Boxes(item).Select(b => (double)b.Y2).DefaultIfEmpty(1).Max();
      else if (other.BlockCode != null) {
        Block block = api.World.GetBlock(new AssetLocation(other.BlockCode));
        if (block != null && block.Id > 0)
          occupied = other.Kind == LargeHouseModuleKind.Container ? Height(block, other.ContainerType) :
            (block.CollisionBoxes ?? block.SelectionBoxes ?? []).Select(b => (double)b.Y2).DefaultIfEmpty(1).Max();
      }
      // Rejects only a real overlap: with another module at plane 0 and 0.5 high, a span from 0.5
      // to 1.5 still fits because 0.5 is not below 0.5 minus 1e-7.
      if (bottom < plane + occupied - 1e-7 && top > plane + 1e-7) return false;
    }
    return true;
  }

  /// <summary>
  /// Copies the per-type spoilage and transition multipliers, which are null when absent, and locks
  /// putting items in for retrieve-only types.
  /// </summary>
  internal static void ConfigureInventory(Block block, string type, InventoryGeneric inventory) {
    inventory.PerishableFactorByFoodCategory = block.Attributes?["spoilSpeedMulByFoodCat"]?[type]
      .AsObject<global::System.Collections.Generic.Dictionary<EnumFoodCategory, float>>(null);
    inventory.TransitionableSpeedMulByType = block.Attributes?["transitionSpeedMul"]?[type]
      .AsObject<global::System.Collections.Generic.Dictionary<EnumTransitionType, float>>(null);
    inventory.PutLocked = block is BlockCrate crate ? crate.Props[type].RetrieveOnly :
      block.Attributes?["retrieveOnly"]?[type].AsBool(false) == true;
  }

  /// <summary>
  /// Cable extruders use their own model loader, typed containers their per-type shape, and crates
  /// are drawn with the lid closed; anything else uses default tessellation.
  /// </summary>
  internal static MeshData Mesh(ICoreClientAPI api, Block block, string type) {
    if (block is BlockCableExtruder) return CableExtruderModelMesh.Load(api, block, "cableextruder", block.Shape.rotateY);
    if (block is BlockGenericTypedContainer typed) {
      return typed.GenMesh(api, type, block.Attributes["shape"][type].AsString(null), api.Tesselator,
        MeshRotation(block, type));
    }
    if (block is BlockCrate crate) {
      CompositeShape shape = crate.Props[type].Shape;
      return crate.GenMesh(api, null, type, null, "closed", shape, MeshRotation(block, type));
    }
    api.Tesselator.TesselateBlock(block, out MeshData mesh);
    return mesh;
  }

  /// <summary>
  /// The extra 180 degrees about Y matches the mirroring in FrontBoxes.
  /// </summary>
  internal static Vec3f MeshRotation(Block block, string type) => block is BlockCrate crate
    ? new Vec3f(crate.Props[type].Shape.rotateX, crate.Props[type].Shape.rotateY + 180f, crate.Props[type].Shape.rotateZ)
    : new Vec3f(0, 180, 0);
}
