/*
 * Builds the pickable geometry for a Large House from its module placements and ray-casts against
 * it. Build turns each placement into furniture boxes keyed by integer target indices, and adds
 * empty grid slabs for free floor cells, free wall seams, bloomery chimney spots and container
 * stack tops. TryPick casts a ray through those boxes plus anvil voxels, door handles, the cabin
 * control box and collision cavities, and keeps the nearest hit. TryTarget maps an index back to
 * its module or cell. VisibleModule and VisibleCell reuse TryPick from an eye point to test line
 * of sight, and ToLocal/ToWorld convert between world and house-local coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Exact voxel picking across typed Large House modules.</summary>
internal sealed class LargeHousePicking
{
    /// <summary>
    /// The modules array holds furniture boxes, and the empty array holds placement slabs that are
    /// returned as grid hits.
    /// </summary>
    private readonly Target[] modules, empty;
    private LargeHousePicking(Target[] modules, Target[] empty) => (this.modules, this.empty) = (modules, empty);

    /// <summary>
    /// The checks run in order and the first match picks the numbering range; within each range the
    /// lowest bit separates lower (even offset) from upper (odd offset). For example, a compact
    /// cell with Deck 1, X 101, Z 102 and upper set gives 8192 + (48 + 4 + 2) * 2 + 1 = 8301. The
    /// fallback range starts at 1, so index 0 is left for collision cavities in TryPick.
    /// </summary>
    internal static int CellIndex(LargeHouseCell cell, bool upper = false)
    {
        if (LargeHouseLayout.CentreCell(cell)) return 19000 + (cell.X - 350) * 2 + (upper ? 1 : 0);
        if (LargeHouseWallFixtures.CanMount(cell)) return LargeHouseWallFixtures.Index(cell);
        if (LargeHouseLayout.CurrentCell(cell)) return 18000 + (cell.Deck * 128 + cell.X - 300) * 2 + (upper ? 1 : 0);
        if (LargeHouseLayout.AuthoredCell(cell)) return 16384 + (cell.Deck * 128 + cell.X - 200) * 2 + (upper ? 1 : 0);
        if (LargeHouseLayout.CompactCell(cell)) return 8192 + (cell.Deck * 48 + (cell.X - 100) * 4 + cell.Z - 100) * 2 + (upper ? 1 : 0);
        return 1 + (cell.Deck * 55 + (cell.X + 5) * 5 + cell.Z + 2) * 2 + (upper ? 1 : 0);
    }

    /// <summary>
    /// Decodes the upper flag by range: for each paired range the offset's low bit decides, and any
    /// level-two-or-higher index in 200000..339999 counts as upper. Wall fixture indices, rack
    /// indices and anything outside these ranges read as lower.
    /// </summary>
    internal static bool UpperIndex(int index) => index is >= 19000 and < 19008 ? (index - 19000) % 2 == 1 : index is >= 200000 and < 340000
        ? true : index is >= 18000 and < 18768 ? (index - 18000) % 2 == 1 : index is >= 16384 and < 17152 ? (index - 16384) % 2 == 1
        : index is >= 8192 and < 8480 ? (index - 8192) % 2 == 1 : index is >= 1 and <= 330 && (index - 1) % 2 == 1;
    /// <summary>
    /// Level 0 and 1 map to the lower and upper index, and higher levels add a 20000 band per level
    /// on top of the lower index. For example, level 3 on a cell whose lower index is 18004 gives
    /// 200000 + 20000 + 18004 = 238004.
    /// </summary>
    internal static int CellIndex(LargeHouseCell cell, int level) => level >= 2 ? 200000 + (level - 2) * 20000 + CellIndex(cell) : CellIndex(cell, level == 1);

    /// <summary>
    /// Every placement marks its footprint as occupied so that grid slabs are not offered there,
    /// even when the placement adds no selectable boxes.
    /// </summary>
    internal static LargeHousePicking Build(IReadOnlyList<LargeHouseModulePlacement> placements, ICoreAPI api)
    {
        var list = new List<Target>(); var occupied = new HashSet<LargeHouseCell>();
        foreach (var module in placements)
        {
            foreach (var cell in LargeHouseLayout.Footprint(module.Cell, module.Rotation, module.Kind == LargeHouseModuleKind.Bed)) occupied.Add(cell);
            // A tool rack gets three tool-slot boxes with their own indices, plus one body box
            // under the cell index.
            if (module.Kind == LargeHouseModuleKind.ToolRack && LargeToolRackFurniture.DisplayRack(api, module.ItemCode) is not null)
            {
                for (var slot = 0; slot < 3; slot++)
                    list.Add(new(LargeToolRackFurniture.ToolIndex(module.Cell, slot), module.Id, module.Cell, Transform(LargeToolRackFurniture.ToolBox(slot), module.Cell, module.Rotation)));
                list.Add(new(CellIndex(module.Cell), module.Id, module.Cell, Transform(LargeToolRackFurniture.BodyBox, module.Cell, module.Rotation)));
                continue;
            }
            if (module.Kind == LargeHouseModuleKind.Seat && !module.Upper && LargeSeatFurniture.Resolve(api, module.ItemCode) is { } seatVariant)
            {
                foreach (var part in LargeSeatFurniture.Boxes(seatVariant))
                    list.Add(new(CellIndex(module.Cell), module.Id, module.Cell, Transform(part, module.Cell, module.Rotation)));
                continue;
            }
            if (module.Kind == LargeHouseModuleKind.Container && LargeContainerFurniture.Resolve(api, module.BlockCode, module.ContainerType) is { } container)
            {
                // Upper containers are lifted by the height of whatever supports them at this
                // level, so the box sits on the module beneath it.
                var rise = module.Upper ? LargeContainerFurniture.SupportHeight(placements, api, module.Cell, module.Level) : 0;
                foreach (var part in LargeContainerFurniture.SelectionBoxes(container, module.ContainerType))
                {
                    var raised = Transform(part, module.Cell, module.Rotation); raised.Y1 += rise; raised.Y2 += rise;
                    list.Add(new(CellIndex(module.Cell, module.Level), module.Id, module.Cell, raised));
                }
                continue;
            }
            var block = module.BlockCode is null ? null : api.World.GetBlock(new AssetLocation(module.BlockCode));
            // The block is looked up before this skip because the table and bed branches below
            // need it. Upper placements only add boxes when they are chimneys or mold racks.
            if (module.BlockCode is null || module.Upper && module.Kind is not (LargeHouseModuleKind.BloomeryChimney or LargeHouseModuleKind.MoldRack)) continue;
            if (module.Kind == LargeHouseModuleKind.Table && LargeToolRackFurniture.TryVisuals(module.RackTools, out var rack, 4))
            {
                // A single tool that the table centres gets one caged box; otherwise four step
                // boxes are added. The table still falls through to the block-box chain below.
                var caged = rack.Count == 1 && LargeToolRackFurniture.DisplayTool(api, rack[0], true) is { } rackTool && LargeTableFurniture.Centre(rackTool);
                for (var step = 0; step < (caged ? 1 : 4); step++)
                    list.Add(new(LargeTableFurniture.Index(module.Cell, step), module.Id, module.Cell, Transform(LargeTableFurniture.Box(step, caged), module.Cell, module.Rotation)));
            }
            if (module.Kind == LargeHouseModuleKind.Bed && block is not null && LargeBedFurniture.TryParts(api, block, out var head, out var foot))
            {
                // Head boxes are placed at the module cell and foot boxes at the neighbouring feet
                // cell, and both share the module's cell index.
                foreach (var part in head!.SelectionBoxes) list.Add(new(CellIndex(module.Cell), module.Id, module.Cell, Transform(part, module.Cell, module.Rotation)));
                var feet = LargeBedFurniture.FeetCell(module.Cell, module.Rotation);
                foreach (var part in foot!.SelectionBoxes) list.Add(new(CellIndex(module.Cell), module.Id, module.Cell, Transform(part, feet, module.Rotation)));
            }
            else if (module.Kind == LargeHouseModuleKind.Anvil ? block?.GetType() == typeof(BlockAnvil) : module.Kind == LargeHouseModuleKind.Forge ? block?.GetType() == typeof(BlockForge) : module.Kind == LargeHouseModuleKind.Firepit ? block?.GetType() == typeof(BlockFirepit)
                : module.Kind == LargeHouseModuleKind.Radio ? LargeRadioFurniture.Resolve(api, module.BlockCode) is not null
                : module.Kind == LargeHouseModuleKind.Lamp ? LargeLampFurniture.DisplayStack(api, module) is not null
                : module.Kind == LargeHouseModuleKind.Bellows ? block is not null && LargeBellowsFurniture.IsBellows(new ItemStack(block))
                : module.Kind == LargeHouseModuleKind.Table ? block is not null && LargeTableFurniture.IsTable(new ItemStack(block))
                : module.Kind == LargeHouseModuleKind.Bloomery ? block is not null && LargeBloomeryFurniture.IsBase(new ItemStack(block))
                : module.Kind == LargeHouseModuleKind.BloomeryChimney ? block is not null && LargeBloomeryFurniture.IsChimney(new ItemStack(block))
                : module.Kind == LargeHouseModuleKind.Quern ? block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var queueKind) && queueKind == module.Kind
                : module.Kind == LargeHouseModuleKind.Oven ? block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var ovenKind) && ovenKind == module.Kind
                : module.Kind == LargeHouseModuleKind.MoldRack ? block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var rackKind) && rackKind == module.Kind
                : module.Kind == LargeHouseModuleKind.ToolMold ? block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var toolMold) && toolMold == module.Kind
                : module.Kind == LargeHouseModuleKind.IngotMold ? block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var ingotMold) && ingotMold == module.Kind
                : module.Kind == LargeHouseModuleKind.CableExtruder && block is not null && LargeUtilityFurniture.TryKind(new ItemStack(block), out var cableExtruder) && cableExtruder == module.Kind)
            {
                if (block!.SelectionBoxes is not null)
                {
                    // Mold racks add up to five slot boxes under RackIndex, so TryTarget and
                    // RackSlot can tell which slot was hit.
                    if (module.Kind == LargeHouseModuleKind.MoldRack)
                    {
                        var rise = module.Upper ? LargeContainerFurniture.SupportHeight(placements, api, module.Cell, module.Level) : 0;
                        for (var slot = 0; slot < Math.Min(5, block.SelectionBoxes.Length); slot++)
                        {
                            var raised = Transform(block.SelectionBoxes[slot], module.Cell, module.Rotation);
                            raised.Y1 += rise; raised.Y2 += rise;
                            list.Add(new(RackIndex(module.Cell, module.Level, slot), module.Id, module.Cell, raised));
                        }
                        continue;
                    }
                    // Only the anvil's first selection box is pickable.
                    foreach (var box in module.Kind == LargeHouseModuleKind.Anvil ? block.SelectionBoxes.Take(1) : block.SelectionBoxes)
                    {
                        // Lamp boxes are reshaped by the lamp helper before rotation. Chimney
                        // boxes are lifted one block so they sit above the bloomery base.
                        var selected = Transform(module.Kind == LargeHouseModuleKind.Lamp ? LargeLampFurniture.Box(box, module) : box, module.Cell, module.Rotation);
                        if (module.Kind == LargeHouseModuleKind.BloomeryChimney) { selected.Y1 += 1; selected.Y2 += 1; }
                        if (module.Kind == LargeHouseModuleKind.MoldRack && module.Upper)
                        {
                            var rise = LargeContainerFurniture.SupportHeight(placements, api, module.Cell, module.Level);
                            selected.Y1 += rise; selected.Y2 += rise;
                        }
                        list.Add(new(CellIndex(module.Cell, module.Level), module.Id, module.Cell, selected));
                    }
                }
            }
        }
        var gridEntries = new List<Target>();
        // Wall seams not covered by any footprint become wall grid targets with their fixture box.
        foreach (var seam in LargeHouseWallFixtures.Cells())
            if (!occupied.Contains(seam))
                gridEntries.Add(new(CellIndex(seam), Guid.Empty, seam, LargeHouseWallFixtures.EmptyBox(seam)));
        foreach (var cell in LargeHouseLayout.PlacementCells())
        {
            if (!occupied.Any(c => LargeHouseLayout.Overlaps(c, cell)))
            {
                // Floor slabs sit at the deck height (0, 3.5 or 6.5) and are 0.02 thick, starting
                // just above the floor. Their half-width is 0.48 of the cell pitch, so
                // neighbouring slabs leave a small gap.
                var y = cell.Deck switch { 0 => 0.0, 1 => 3.5, _ => 6.5 };
                var radius = 0.48 * LargeHouseLayout.Pitch(cell);
                var origin = LargeHouseLayout.X(cell);
                var plane = LargeHouseLayout.Z(cell);
                gridEntries.Add(new(CellIndex(cell), Guid.Empty, cell,
                    new(origin - radius, y + 0.005, plane - radius, origin + radius, y + 0.025, plane + radius)));
            }
        }
        foreach (var module in placements)
        {
            // A bloomery with nothing placed above it offers a 0.8-wide upper slab one block above
            // its floor as the chimney spot.
            if (module.Kind == LargeHouseModuleKind.Bloomery && !placements.Any(p => p.Cell == module.Cell && p.Upper))
            {
                var floor = LargeHouseWallFixtures.Floor(module.Cell) + 1;
                gridEntries.Add(new(CellIndex(module.Cell, true), Guid.Empty, module.Cell,
                    new(LargeHouseLayout.X(module.Cell) - 0.4, floor + 0.005, LargeHouseLayout.Z(module.Cell) - 0.4, LargeHouseLayout.X(module.Cell) + 0.4, floor + 0.025, LargeHouseLayout.Z(module.Cell) + 0.4)));
            }
            // Only the topmost stackable container in a cell below level 7 offers a stack slab,
            // and it uses the next level's index.
            if (LargeContainerFurniture.Stackable(module.Kind) && module.Level < 7 && !placements.Any(m => m.Level > module.Level && m.Cell == module.Cell)
                && LargeContainerFurniture.StackBlock(api, module) is not null)
            {
                var floor = LargeContainerFurniture.SupportHeight(placements, api, module.Cell, module.Level + 1);
                // The free height is the cell's clearance minus the support height. Slabs with
                // less than about a quarter block are dropped, and the height is stored so TryPick
                // can reject items too tall to fit.
                var height = LargeContainerFurniture.StackClearance(module.Cell) - floor;
                if (!(height < 0.2499999))
                {
                    var top = LargeHouseWallFixtures.Floor(module.Cell) + floor;
                    gridEntries.Add(new(CellIndex(module.Cell, module.Level + 1), Guid.Empty, module.Cell,
                        new(LargeHouseLayout.X(module.Cell) - 0.45, top + 0.005, LargeHouseLayout.Z(module.Cell) - 0.45, LargeHouseLayout.X(module.Cell) + 0.45, top + 0.025, LargeHouseLayout.Z(module.Cell) + 0.45), height));
                }
            }
        }
        return new(list.ToArray(), gridEntries.ToArray());
    }

    /// <summary>
    /// Returns the nearest box along the ray, with a distance measured in world units along the
    /// normalised direction. It returns false for non-finite or zero-length input, or when nothing
    /// is hit.
    /// </summary>
    internal bool TryPick(Vec3d origin, Vec3d direction, bool includeGrid, LargeHouseCollision.Doors doors, out LargeHousePick hit, LargeAnvilVisual? anvil = null, bool includeUpperGrid = true, bool includeWallGrid = false, bool includeFloorGrid = true, double heldHeight = 0, int wallKind = 0)
    {
        hit = default; var length = direction.Length();
        if (!Finite(origin) || !Finite(direction) || length < 1e-12 || !double.IsFinite(length)) return false;
        var unit = direction / length; var best = double.PositiveInfinity; LargeHousePick chosen = default;
        void Consider(int index, Guid module, LargeHouseCell cell, Cuboidd box, bool grid)
        {
            // A candidate must beat the current best by more than 1e-8, so on a tie the box
            // considered first wins; the order of the calls below therefore sets priority.
            if (!Intersect(origin, unit, box, out var distance) || distance >= best - 1e-8) return;
            best = distance; chosen = new(index, module, cell, box, origin + unit * distance, distance, grid);
        }
        if (anvil is not null)
            foreach (var voxel in anvil.Targets) Consider(voxel.Index, anvil.Placement.Id, anvil.Placement.Cell, voxel.Box, false);
        foreach (var door in LargeHouseDoorGeometry.All)
            foreach (var box in LargeHouseDoorGeometry.Handles(door, doors))
                Consider(LargeHouseDoorGeometry.Index(door), Guid.Empty, default, box, false);
        // The cabin control box uses the fixed target index 410.
        Consider(410, Guid.Empty, default, LargeCabinControlGeometry.Box, false);
        foreach (var module in modules) Consider(module.Index, module.Module, module.Cell, module.Box, false);
        if (includeGrid) foreach (var empty in empty)
        {
            // Wall grid slabs need includeWallGrid and a light mount that offers the requested
            // wall kind. All other slabs need includeFloorGrid.
            if (LargeHouseWallFixtures.CanMount(empty.Cell) ? !includeWallGrid || !LargeHouseLightMounts.Offers(empty.Cell, wallKind)
                : !includeFloorGrid) continue;
            if (!includeUpperGrid && UpperIndex(empty.Index)) continue;
            // Slabs without a stack limit have infinite available height, so this only filters
            // stack-top slabs.
            if (!(heldHeight <= empty.AvailableHeight + 1e-7)) continue;
            Consider(empty.Index, Guid.Empty, empty.Cell, empty.Box, true);
        }
        // Collision cavities compete as well, so a wall in front of a target hides it and the hit
        // returns index 0.
        foreach (var cavity in LargeHouseCollision.Boxes(doors)) Consider(0, Guid.Empty, default, cavity, false);
        if (!double.IsFinite(best)) return false;
        hit = chosen; return true;
    }

    internal bool TryTarget(int index, out Guid module, out LargeHouseCell cell, out bool grid, LargeAnvilVisual? anvil = null)
    {
        // Anvil voxels are checked first, then modules, then empty slabs, and the first match
        // wins. Several boxes of one module share an index, and any of them resolves to the same
        // module.
        if (anvil?.TryVoxel(index, out _) == true) { module = anvil.Placement.Id; cell = anvil.Placement.Cell; grid = false; return true; }
        foreach (var item in modules) if (item.Index == index) { module = item.Module; cell = item.Cell; grid = false; return true; }
        foreach (var item in empty) if (item.Index == index) { module = Guid.Empty; cell = item.Cell; grid = true; return true; }
        module = Guid.Empty; cell = default; grid = false; return false;
    }

    /// <summary>
    /// Each cell and level gets five consecutive slots above 4000000. For example, a lower index of
    /// 18004 with slot 2 gives 4000000 + 90020 + 2 = 4090022.
    /// </summary>
    internal static int RackIndex(LargeHouseCell cell, int level, int slot) => 4000000 + CellIndex(cell, level) * 5 + slot;
    /// <summary>
    /// Inverts RackIndex for a known cell and level, clamping stray indices into slots 0..4.
    /// </summary>
    internal static int RackSlot(LargeHouseCell cell, int level, int index) => Math.Clamp(index - RackIndex(cell, level, 0), 0, 4);

    internal IEnumerable<(LargeHouseCell Cell, Cuboidd Box)> WallSlotOutlines(int kind)
    {
        foreach (var cell in empty)
            if (LargeHouseWallFixtures.CanMount(cell.Cell) && LargeHouseLightMounts.Offers(cell.Cell, kind))
                yield return (cell.Cell, cell.Box);
    }

    /// <summary>Draws every valid wall lamp spot for the selected fixture.</summary>
    internal Vintagestory.API.Client.MeshData WallSlotOutlineMesh(int kind)
    {
        // Each outline is a line cube whose vertex coordinates are scaled by half the box extent
        // and shifted to the box centre, so a coordinate of ±1 lands on a face.
        var mesh = new Vintagestory.API.Client.MeshData(24, 36, false, false, true);
        mesh.SetMode(Vintagestory.API.Client.EnumDrawMode.Lines);
        foreach (var slot in WallSlotOutlines(kind))
        {
            var cell = Vintagestory.API.Client.LineMeshUtil.GetCube(Vintagestory.API.MathTools.ColorUtil.ToRgba(255, 70, 225, 70));
            var box = slot.Box;
            for (var index = 0; index < cell.xyz.Length; index += 3)
            {
                cell.xyz[index] = (float)((box.X1 + box.X2) / 2 + cell.xyz[index] * (box.X2 - box.X1) / 2);
                cell.xyz[index + 1] = (float)((box.Y1 + box.Y2) / 2 + cell.xyz[index + 1] * (box.Y2 - box.Y1) / 2);
                cell.xyz[index + 2] = (float)((box.Z1 + box.Z2) / 2 + cell.xyz[index + 2] * (box.Z2 - box.Z1) / 2);
            }
            mesh.AddMeshData(cell);
        }
        return mesh;
    }

    /// <summary>
    /// A module is visible if a ray from the eye to any of its boxes' sample points hits that same
    /// module first; grid slabs are excluded, but cavities and other modules can block the ray.
    /// </summary>
    internal bool VisibleModule(Vec3d eye, Guid module, LargeHouseCollision.Doors doors)
    {
        if (module == Guid.Empty || !Finite(eye)) return false;
        foreach (var item in modules)
        {
            if (item.Module != module) continue;
            var box = item.Box;
            foreach (var point in VisibilityPoints(eye, box))
                if (TryPick(eye, point - eye, false, doors, out var hit, null, true, false, true) && hit.Module == module) return true;
        }
        return false;
    }

    /// <summary>The nearest inset point, the centre and the eight inset corners of a box.</summary>
    private static IEnumerable<Vec3d> VisibilityPoints(Vec3d eye, Cuboidd box)
    {
        // The inset is at most 0.015 and at most a quarter of the thinnest side, so points stay
        // inside thin boxes. For example, a 0.02-thick slab gets a 0.005 inset.
        var inset = Math.Min(0.015, Math.Min(box.X2 - box.X1, Math.Min(box.Y2 - box.Y1, box.Z2 - box.Z1)) / 4);
        // This point is the eye position clamped into the inset box, which is the closest sample
        // to the eye.
        yield return new(Math.Clamp(eye.X, box.X1 + inset, box.X2 - inset), Math.Clamp(eye.Y, box.Y1 + inset, box.Y2 - inset), Math.Clamp(eye.Z, box.Z1 + inset, box.Z2 - inset));
        yield return new((box.X1 + box.X2) / 2, (box.Y1 + box.Y2) / 2, (box.Z1 + box.Z2) / 2);
        foreach (var x in new[] { box.X1 + inset, box.X2 - inset })
            foreach (var y in new[] { box.Y1 + inset, box.Y2 - inset })
                foreach (var z in new[] { box.Z1 + inset, box.Z2 - inset }) yield return new(x, y, z);
    }

    /// <summary>
    /// Tests the slabs of the given cell with the matching upper flag. A ray counts only if its
    /// first hit is an empty slab of that same cell and flag; wall grid is enabled only for
    /// wall-mount cells.
    /// </summary>
    internal bool VisibleCell(Vec3d eye, LargeHouseCell cell, LargeHouseCollision.Doors doors, bool upper = false)
    {
        foreach (var empty in empty)
        {
            if (empty.Cell != cell || UpperIndex(empty.Index) != upper) continue;
            foreach (var point in VisibilityPoints(eye, empty.Box))
            if (TryPick(eye, point - eye, true, doors, out var hit, null, true, LargeHouseWallFixtures.CanMount(cell)) && hit.EmptyCell
                    && hit.Cell == cell && UpperIndex(hit.Index) == upper) return true;
        }
        return false;
    }

    /// <summary>
    /// Translates by the position (skipped when direction is set, so vectors are only rotated) and
    /// then rotates about the vertical axis by the negative yaw. ToWorld applies the inverse.
    /// </summary>
    internal static Vec3d ToLocal(Vec3d point, Vec3d position, double yaw, bool direction = false)
    {
        var x = point.X - (direction ? 0 : position.X); var y = point.Y - (direction ? 0 : position.Y); var z = point.Z - (direction ? 0 : position.Z);
        var cos = Math.Cos(yaw); var sin = Math.Sin(yaw);
        return new(x * cos + z * sin, y, -x * sin + z * cos);
    }

    internal static Vec3d ToWorld(Vec3d point, Vec3d position, double yaw)
    {
        var cos = Math.Cos(yaw); var sin = Math.Sin(yaw);
        return new(position.X + point.X * cos - point.Z * sin, position.Y + point.Y, position.Z + point.X * sin + point.Z * cos);
    }

    private static bool Finite(Vec3d v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>
    /// Uses the slab method, starting near at 0 so hits behind the origin are ignored. A ray that
    /// starts inside the box gets distance 0, and an axis with a near-zero direction component only
    /// hits if the origin lies within that slab.
    /// </summary>
    private static bool Intersect(Vec3d origin, Vec3d direction, Cuboidd box, out double distance)
    {
        double near = 0, far = double.PositiveInfinity;
        bool Axis(double p, double d, double min, double max)
        {
            if (Math.Abs(d) < 1e-12) return p >= min && p <= max;
            var t0 = (min - p) / d; var t1 = (max - p) / d;
            if (t0 > t1) (t0, t1) = (t1, t0);
            near = Math.Max(near, t0); far = Math.Min(far, t1); return near <= far;
        }
        var hit = Axis(origin.X, direction.X, box.X1, box.X2) && Axis(origin.Y, direction.Y, box.Y1, box.Y2) && Axis(origin.Z, direction.Z, box.Z1, box.Z2);
        distance = near; return hit && far >= 0;
    }

    /// <summary>
    /// Takes a box in block-local 0..1 coordinates, centres it on the cell and rotates it by
    /// quarter turns. Turn values other than 0, 1 and 2 use the last arm. For example, X 0..0.25
    /// and Z 0..1 at turn 1 become X x-0.5..x+0.5 and Z plane-0.5..plane-0.25.
    /// </summary>
    internal static Cuboidd Transform(Cuboidf box, LargeHouseCell cell, int turn)
    {
        var floor = LargeHouseWallFixtures.Floor(cell); var plane = LargeHouseWallFixtures.Z(cell); var x = LargeHouseLayout.X(cell);
        var x1 = box.X1 - 0.5; var x2 = box.X2 - 0.5; var z1 = box.Z1 - 0.5; var z2 = box.Z2 - 0.5;
        return turn switch
        {
            1 => new(x - z2, floor + box.Y1, plane + x1, x - z1, floor + box.Y2, plane + x2),
            2 => new(x - x2, floor + box.Y1, plane - z2, x - x1, floor + box.Y2, plane - z1),
            0 => new(x + x1, floor + box.Y1, plane + z1, x + x2, floor + box.Y2, plane + z2),
            _ => new(x + z1, floor + box.Y1, plane - x2, x + z2, floor + box.Y2, plane - x1)
        };
    }

    /// <summary>
    /// AvailableHeight defaults to infinity, so only stack-top slabs limit the held height.
    /// </summary>
    private sealed record Target(int Index, Guid Module, LargeHouseCell Cell, Cuboidd Box, double AvailableHeight = double.PositiveInfinity);
}
