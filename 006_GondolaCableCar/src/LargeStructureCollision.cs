/*
 * Builds per-block collision boxes for the large gondola structures from their model shapes and
 * serves them to block and placement code. Initialize loads each shape and, for each of the four
 * quarter turns, passes its elements through BuildShapeCollisionMap, AddElement,
 * AddTransformedSlice and AddBoundsToCells. Those steps split every element's transformed bounds
 * into block-local cells, and BuildDisjointQuarterGridBoxes then snaps most cells to the quarter
 * grid. The finished maps are swapped into static fields under SyncRoot. TryGetBoxes,
 * EntryFoundation, GroundBearings and SupportMap read these maps. Until a build succeeds they
 * return empty results, and SupportMap throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Collision is quarter-grid geometry combined from the large-model AABBs and quarter voxelization of
/// non-axis-aligned members. Pivots, nested parents, position and scale use Vintagestory's
/// element transform queries. Cells are coarse rasterization, not object boundaries.
/// </summary>
internal static class LargeStructureCollision
{
    /// <summary>
    /// Quarter-grid cells per block edge; the same value also counts the quarter turns built and is
    /// the modulus that normalizes a turn index.
    /// </summary>
    private const int QuarterGridDivisions = 4;
    /// <summary>
    /// Longest slice, in blocks, cut from a rotated element. A 1.1-block member gets ceil(4.4) = 5
    /// slices.
    /// </summary>
    private const double RotationSliceSize = 0.25;
    private const float QuarterGridUnit = 1f / QuarterGridDivisions;
    /// <summary>
    /// Tolerance so a coordinate lying exactly on a cell or grid boundary is not counted into the
    /// neighbour beyond it.
    /// </summary>
    private const double CellBoundaryEpsilon = 0.00001;
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Set only after a complete build, so a failed build is retried on the next Initialize call.
    /// </summary>
    private static bool initialized;
    /// <summary>
    /// Keyed by kind, style, quarter turns and block-local cell. The dictionary is replaced whole
    /// and never edited after it is published.
    /// </summary>
    private static IReadOnlyDictionary<CollisionMapKey, Cuboidf[]> collisionBoxes = new Dictionary<CollisionMapKey, Cuboidf[]>();
    /// <summary>
    /// Cells at Y 0 whose boxes reach down to the block's bottom face, grouped by kind, style and
    /// quarter turns.
    /// </summary>
    private static IReadOnlyDictionary<(GondolaNodeKind Kind, GondolaStructureStyle Style, int Turns), CollisionCell[]>
        groundContacts = new Dictionary<(GondolaNodeKind, GondolaStructureStyle, int), CollisionCell[]>();

    /// <summary>
    /// Returns at once after a successful build. A failed build leaves the previous maps and the
    /// flag unchanged.
    /// </summary>
    internal static void Initialize(ICoreAPI api)
    {
        lock (SyncRoot)
        {
            if (initialized) return;
            var result = new Dictionary<CollisionMapKey, Cuboidf[]>();
            bool ready = true;
            // Tower Surface and Tower Diagonal share one shape. The diagonal variant is built with
            // an extra 45 degree model yaw.
            foreach (var resource in new[]
            {
                (GondolaNodeKind.Station, GondolaStructureStyle.Surface, "stationlarge"),
                (GondolaNodeKind.StationGuide, GondolaStructureStyle.Surface, "stationguidelarge"),
                (GondolaNodeKind.Tower, GondolaStructureStyle.Surface, "towerlarge"),
                (GondolaNodeKind.Tower, GondolaStructureStyle.Diagonal, "towerlarge"),
                (GondolaNodeKind.Station, GondolaStructureStyle.Underground, "stationundergroundlarge"),
                (GondolaNodeKind.StationGuide, GondolaStructureStyle.Underground, "stationguideundergroundlarge"),
                (GondolaNodeKind.Tower, GondolaStructureStyle.Underground, "towerceilinglarge"),
                (GondolaNodeKind.Station, GondolaStructureStyle.Ceiling, "stationceilinglarge")
            })
            {
                var (kind, style, shapeName) = resource;
                AssetLocation location = new("gondolacablecar", "shapes/block/" + shapeName + ".json");
                Shape? shape = Shape.TryGet(api, location);
                if (shape == null)
                {
                    // One missing shape marks the whole build as not ready. The other shapes are
                    // still processed, but their result is discarded below.
                    ready = false;
                    api.Logger.Error("[GondolaCableCar] Could not build collision data for missing shape {0}.", shapeName);
                    continue;
                }

                for (int turns = 0; turns < QuarterGridDivisions; ++turns)
                {
                    float modelYawDegrees = style == GondolaStructureStyle.Diagonal ? 45f : 0f;
                    Dictionary<CollisionCell, Cuboidf[]> map = BuildShapeCollisionMap(shape.Elements, turns, modelYawDegrees);
                    // TowerFeatures receives the elements and the turn-0 diagonal map once per
                    // build.
                    if (style == GondolaStructureStyle.Diagonal && turns == 0) TowerFeatures.InitializeDiagonal(shape.Elements, map);
                    foreach ((CollisionCell cell, Cuboidf[] boxes) in map)
                        result[new CollisionMapKey(kind, style, turns, cell)] = boxes;
                }
            }

            // Nothing is published unless every shape loaded and at least one cell was produced.
            if (!ready || result.Count == 0)
            {
                api.Logger.Warning("[GondolaCableCar] Large-model collision assets are not ready; initialization will be retried.");
                return;
            }

            collisionBoxes = result;
            // A cell counts as ground contact when one of its boxes starts at the bottom of the
            // block, meaning it rests on the block below.
            groundContacts = result
                .Where(pair => pair.Key.Cell.Y == 0 && Array.Exists(pair.Value, b => b.Y1 <= (float)CellBoundaryEpsilon))
                .GroupBy(pair => (pair.Key.Kind, pair.Key.StructureStyle, pair.Key.QuarterTurns))
                .ToDictionary(g => g.Key, g => g.Select(pair => pair.Key.Cell).ToArray());
            // The flag is set only after both maps are assigned.
            initialized = true;
            api.Logger.Notification("[GondolaCableCar] Built {0} block-local large-model collision cells.", result.Count);
        }
    }

    /// <summary>
    /// Lazy iterator, so the checks run when the caller enumerates. For station guides that are not
    /// ceiling-mounted, it yields the block below each bottom-touching Y 0 cell of the node's
    /// rotation. It filters collisionBoxes directly, using the same test as groundContacts.
    /// </summary>
    internal static IEnumerable<BlockPos> EntryFoundation(RouteNodeRecord node)
    {
        if (node.Kind != GondolaNodeKind.StationGuide || node.StructureStyle == GondolaStructureStyle.Ceiling) yield break;
        // The node's yaw becomes the quarter-turn index used in the map keys.
        int turns = GondolaUtil.CardinalQuarterTurns(node.YawRadians);
        foreach (var pair in collisionBoxes)
        {
            if (pair.Key.Kind == node.Kind && pair.Key.StructureStyle == node.StructureStyle &&
                pair.Key.QuarterTurns == turns && pair.Key.Cell.Y == 0 &&
                Array.Exists(pair.Value, box => box.Y1 <= (float)CellBoundaryEpsilon))
                yield return node.BlockPosition.AddCopy(pair.Key.Cell.X, -1, pair.Key.Cell.Z);
        }
    }

    /// <summary>
    /// Yields the block under each precomputed ground contact. Ceiling structures and underground
    /// towers yield nothing.
    /// </summary>
    internal static IEnumerable<BlockPos> GroundBearings(RouteNodeRecord node)
    {
        if (node.StructureStyle == GondolaStructureStyle.Ceiling ||
            node.Kind == GondolaNodeKind.Tower && node.StructureStyle == GondolaStructureStyle.Underground) yield break;
        int turns = GondolaUtil.CardinalQuarterTurns(node.YawRadians);
        // No entry exists before initialization or when the shape has no bottom-touching cells.
        if (!groundContacts.TryGetValue((node.Kind, node.StructureStyle, turns), out CollisionCell[]? contacts)) yield break;
        foreach (CollisionCell contact in contacts)
            yield return node.BlockPosition.AddCopy(contact.X, -1, contact.Z);
    }

    /// <summary>
    /// Returns a fresh copy of the tower geometry for one rotation. The copy always uses the Tower
    /// kind whatever the node's kind is.
    /// </summary>
    internal static IReadOnlyDictionary<CollisionCell, Cuboidf[]> SupportMap(RouteNodeRecord node)
    {
        if (!MediumSingleSupportAdoption.Eligible(node)) throw new ArgumentException("Not an eligible Medium support.", nameof(node));
        // Ceiling-eligible nodes use the Underground tower style, which Initialize builds from the
        // towerceilinglarge shape.
        GondolaStructureStyle style = MediumSingleSupportAdoption.Ceiling(node)
            ? GondolaStructureStyle.Underground : node.StructureStyle;
        int turns = GondolaUtil.CardinalQuarterTurns(node.YawRadians);
        lock (SyncRoot)
        {
            Dictionary<CollisionCell, Cuboidf[]> result = collisionBoxes
                .Where(p => p.Key.Kind == GondolaNodeKind.Tower && p.Key.StructureStyle == style && p.Key.QuarterTurns == turns)
                .ToDictionary(p => p.Key.Cell, p => p.Value);
            // An empty selection also occurs before initialization, so it is reported as an error
            // rather than returned.
            return result.Count == 0 ? throw new InvalidOperationException("Existing support geometry is not initialized.") : result;
        }
    }

    /// <summary>
    /// Finds the structure's master node, either the block itself or the part's MasterPosition. A
    /// master with LayoutVersion below 3 gives false. A real structure cell with no geometry gives
    /// true with an empty array, which callers can tell apart from a non-structure block.
    /// </summary>
    internal static bool TryGetBoxes(IBlockAccessor blockAccessor, BlockPos position, out Cuboidf[] boxes)
    {
        BlockPos structureOrigin;
        var localEntity = blockAccessor.GetBlockEntity(position);
        if (localEntity is BlockEntityCableNode localNode)
        {
            structureOrigin = position;
            if (localNode.LayoutVersion < 3)
            {
                boxes = Array.Empty<Cuboidf>();
                return false;
            }
        }
        else if (localEntity is BlockEntityStructurePart part)
        {
            structureOrigin = part.MasterPosition;
        }
        else
        {
            boxes = Array.Empty<Cuboidf>();
            return false;
        }

        if (blockAccessor.GetBlockEntity(structureOrigin) is not BlockEntityCableNode master || master.LayoutVersion < 3)
        {
            boxes = Array.Empty<Cuboidf>();
            return false;
        }

        // The cell is measured from master.StructureOrigin, not from the master's own position.
        // Position (105,64,200) with origin (103,64,199) gives cell (2,0,1).
        CollisionCell localCell = new(position.X - master.StructureOrigin.X, position.Y - master.StructureOrigin.Y,
            position.Z - master.StructureOrigin.Z);
        // Mod maps any stored turn count into 0..3; for example -1 becomes 3.
        CollisionMapKey key = new(master.Kind, master.StructureStyle, GameMath.Mod(master.QuarterTurns, QuarterGridDivisions), localCell);
        boxes = collisionBoxes.TryGetValue(key, out Cuboidf[]? value) ? value : Array.Empty<Cuboidf>();
        return true;
    }

    /// <summary>
    /// Rasterizes shape elements into block-local cells of collision boxes for one rotation.
    /// </summary>
    internal static Dictionary<CollisionCell, Cuboidf[]> BuildShapeCollisionMap(ShapeElement[]? elements,
        int quarterTurns = 0, float modelYawDegrees = 0f)
    {
        Dictionary<CollisionCell, List<Cuboidf>> output = new();
        Dictionary<CollisionCell, List<Cuboidf>> holes = new();
        IReadOnlyList<float[]> rotationTransforms = Array.Empty<float[]>();
        // The model yaw is a synthetic element rotated about (8,0,8). As the last matrix in every
        // element's chain, it is applied after all element and parent transforms.
        if (modelYawDegrees != 0f) rotationTransforms = new[] {
            new ShapeElement { From = new double[3], To = new double[3], RotationOrigin = new double[] { 8, 0, 8 },
                RotationY = modelYawDegrees, ScaleX = 1, ScaleY = 1, ScaleZ = 1 }
                .GetLocalTransformMatrix(0, null, null) };
        if (elements != null)
            foreach (ShapeElement element in elements)
            {
                AddElement(element, quarterTurns, rotationTransforms, output);
                // These two floor strips are also recorded in holes. Every cell they touch keeps
                // its raw clipped boxes instead of quarter-grid snapping.
                if (element.Name is "Station floor section 1 strip 0" or "Station floor section 1 strip 2")
                    AddElement(element, quarterTurns, rotationTransforms, holes);
            }

        Dictionary<CollisionCell, Cuboidf[]> result = new(output.Count);
        foreach ((CollisionCell cell, List<Cuboidf> boxes) in output)
        {
            // Cells outside the floor strips use a disjoint quarter-block partition so overlapping
            // source boxes are not counted twice.
            Cuboidf[] coreDisjointBoxes = holes.ContainsKey(cell) ? boxes.ToArray() : BuildDisjointQuarterGridBoxes(boxes);
            // Cells whose boxes all disappeared are left out of the map.
            if (coreDisjointBoxes.Length > 0) result[cell] = coreDisjointBoxes;
        }
        return result;
    }

    /// <summary>
    /// Marks every quarter cube any source box touches, rounding outward, then merges the marks
    /// into non-overlapping boxes.
    /// </summary>
    private static Cuboidf[] BuildDisjointQuarterGridBoxes(IReadOnlyList<Cuboidf> sourceBoxes)
    {
        bool[,,] occupied = new bool[QuarterGridDivisions, QuarterGridDivisions, QuarterGridDivisions];
        foreach (Cuboidf source in sourceBoxes)
        {
            // A box spanning X 0.3 to 0.6 gives first floor(1.2) = 1 and last ceil(2.4) - 1 = 2,
            // so it covers 0.25 to 0.75.
            int firstX = QuarterGridFirst(source.X1), firstY = QuarterGridFirst(source.Y1), firstZ = QuarterGridFirst(source.Z1);
            int lastX = QuarterGridLast(source.X2), lastY = QuarterGridLast(source.Y2), lastZ = QuarterGridLast(source.Z2);
            for (int x = firstX; x <= lastX; ++x)
                for (int y = firstY; y <= lastY; ++y)
                    for (int z = firstZ; z <= lastZ; ++z)
                        occupied[x, y, z] = true;
        }

        var result = new List<Cuboidf>();
        // Grow each region from its minimum-coordinate corner along X, then Z, then Y and clear it,
        // so no two output boxes overlap.
        for (int y = 0; y < QuarterGridDivisions; ++y)
            for (int z = 0; z < QuarterGridDivisions; ++z)
                for (int x = 0; x < QuarterGridDivisions; ++x)
                {
                    if (!occupied[x, y, z]) continue;
                    // Extends the run along X while the cubes stay occupied.
                    int x2 = x + 1;
                    while (x2 < QuarterGridDivisions && occupied[x2, y, z]) ++x2;
                    // Extends along Z only while the whole X run in the next row is occupied.
                    int z2 = z + 1;
                    while (z2 < QuarterGridDivisions && IsOccupiedRectangle(occupied, x, x2, y, y + 1, z, z2 + 1)) ++z2;
                    // Extends along Y only while the whole X by Z rectangle in the next layer is
                    // occupied. A fully occupied block becomes one box from 0 to 1.
                    int y2 = y + 1;
                    while (y2 < QuarterGridDivisions && IsOccupiedRectangle(occupied, x, x2, y2, y2 + 1, z, z2)) ++y2;
                    // Clearing the merged cubes stops later iterations from starting a box inside
                    // this one.
                    for (int ox = x; ox < x2; ++ox)
                        for (int oy = y; oy < y2; ++oy)
                            for (int oz = z; oz < z2; ++oz) occupied[ox, oy, oz] = false;
                    result.Add(new Cuboidf(x * QuarterGridUnit, y * QuarterGridUnit, z * QuarterGridUnit,
                        x2 * QuarterGridUnit, y2 * QuarterGridUnit, z2 * QuarterGridUnit));
                }
        return result.ToArray();
    }

    /// <summary>
    /// The upper bounds are exclusive; the range is true only when every cube in it is occupied.
    /// </summary>
    private static bool IsOccupiedRectangle(bool[,,] occupied, int x1, int x2, int y1, int y2, int z1, int z2)
    {
        for (int x = x1; x < x2; ++x)
            for (int y = y1; y < y2; ++y)
                for (int z = z1; z < z2; ++z)
                    if (!occupied[x, y, z]) return false;
        return true;
    }

    /// <summary>
    /// The epsilon keeps a start exactly on a grid line in the cube above it: 0.5 maps to 2, not 1.
    /// The result is clamped into 0..3.
    /// </summary>
    private static int QuarterGridFirst(float coordinate) =>
        Math.Clamp((int)Math.Floor(coordinate * QuarterGridDivisions + CellBoundaryEpsilon), 0, QuarterGridDivisions - 1);

    /// <summary>
    /// An end exactly on a grid line stays in the cube below it: 0.5 maps to ceil(2 - epsilon) - 1
    /// = 1.
    /// </summary>
    private static int QuarterGridLast(float coordinate) =>
        Math.Clamp((int)Math.Ceiling(coordinate * QuarterGridDivisions - CellBoundaryEpsilon) - 1, 0,
            QuarterGridDivisions - 1);

    /// <summary>
    /// Elements without From and To add no geometry themselves. Their children are visited with the
    /// parent chain unchanged.
    /// </summary>
    private static void AddElement(ShapeElement element, int quarterTurns, IReadOnlyList<float[]> parentTransforms,
        Dictionary<CollisionCell, List<Cuboidf>> output)
    {
        if (element.From is { Length: >= 3 } && element.To is { Length: >= 3 })
        {
            float[] transform = element.GetLocalTransformMatrix(0, null, null);
            // The chain runs from the element's own matrix outward through its ancestors, then the
            // model yaw. The corner loop applies them in that order.
            List<float[]> elementTransforms = new(parentTransforms.Count + 1) { transform };
            for (int parentTransformIndex = 0; parentTransformIndex < parentTransforms.Count; ++parentTransformIndex)
                elementTransforms.Add(parentTransforms[parentTransformIndex]);
            // Sizes are converted from model units to blocks by dividing by 16. The slice box
            // spans from zero to this size, and its placement comes from the matrices.
            double[] size = new[] {
                Math.Abs(element.To[0] - element.From[0]) / 16,
                Math.Abs(element.To[1] - element.From[1]) / 16,
                Math.Abs(element.To[2] - element.From[2]) / 16 };
            int slicedAxis = SlicedAxis(element, size);
            if (parentTransforms.Count > 0)
                slicedAxis = size[0] >= size[1] && size[0] >= size[2] ? 0 : size[1] >= size[2] ? 1 : 2;
            // An axis of -1 means an unrotated element with no parent transform. Its box is added
            // as a single slice, since its bounds are already tight.
            int slices = slicedAxis < 0 ? 1 : Math.Max(1, (int)Math.Ceiling(size[slicedAxis] / RotationSliceSize));
            for (int slice = 0; slice < slices; ++slice)
            {
                double[] from = new double[3], to = new[] { size[0], size[1], size[2] };
                if (slicedAxis >= 0)
                {
                    from[slicedAxis] = size[slicedAxis] * slice / slices;
                    to[slicedAxis] = size[slicedAxis] * (slice + 1) / slices;
                }
                AddTransformedSlice(from, to, elementTransforms, quarterTurns, output);
            }
            if (element.Children != null)
                foreach (ShapeElement child in element.Children)
                    AddElement(child, quarterTurns, elementTransforms, output);
            return;
        }
        if (element.Children != null)
            foreach (ShapeElement child in element.Children)
                AddElement(child, quarterTurns, parentTransforms, output);
    }

    /// <summary>
    /// Chooses the longest axis that some rotation tilts. Rotation about an axis leaves that axis
    /// fixed, so X counts only with yaw or roll. Ties keep the earlier axis.
    /// </summary>
    private static int SlicedAxis(ShapeElement element, double[] size)
    {
        bool pitched = Math.Abs(element.RotationX) > double.Epsilon;
        bool yawed = Math.Abs(element.RotationY) > double.Epsilon;
        bool rolled = Math.Abs(element.RotationZ) > double.Epsilon;
        if (!pitched && !yawed && !rolled) return -1;
        bool[] eligible = { yawed || rolled, pitched || rolled, pitched || yawed };
        int axis = -1;
        for (int candidate = 0; candidate < 3; ++candidate)
            if (eligible[candidate] && (axis < 0 || size[candidate] > size[axis])) axis = candidate;
        return axis;
    }

    private static void AddTransformedSlice(double[] from, double[] to, IReadOnlyList<float[]> transforms, int quarterTurns,
        Dictionary<CollisionCell, List<Cuboidf>> output)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        // Bits 0, 1 and 2 of the corner index pick the from or to value for X, Y and Z, covering
        // all eight corners.
        for (int corner = 0; corner < 8; ++corner)
        {
            float[] point = {
                (float)((corner & 1) == 0 ? from[0] : to[0]),
                (float)((corner & 2) == 0 ? from[1] : to[1]),
                (float)((corner & 4) == 0 ? from[2] : to[2]), 1f };
            foreach (float[] parentTransform in transforms)
                point = Mat4f.MulWithVec4(parentTransform, point);
            (double rotatedX, double rotatedZ) = RotateModelPoint(point[0], point[2], quarterTurns);
            minX = Math.Min(minX, rotatedX); minY = Math.Min(minY, point[1]); minZ = Math.Min(minZ, rotatedZ);
            maxX = Math.Max(maxX, rotatedX); maxY = Math.Max(maxY, point[1]); maxZ = Math.Max(maxZ, rotatedZ);
        }
        AddBoundsToCells(minX, minY, minZ, maxX, maxY, maxZ, output);
    }

    /// <summary>
    /// Rotates a point about the block centre (0.5, 0.5) in the XZ plane. With 1 turn, (0.2, 0.9)
    /// becomes (0.1, 0.2).
    /// </summary>
    internal static (double X, double Z) RotateModelPoint(double x, double z, int quarterTurns)
    {
        return GameMath.Mod(quarterTurns, QuarterGridDivisions) switch
        {
            1 => (1 - z, x),
            2 => (1 - x, 1 - z),
            3 => (z, 1 - x),
            _ => (x, z)
        };
    }

    /// <summary>
    /// Splits a structure-space box into per-cell boxes clipped to 0..1 in each cell.
    /// </summary>
    private static void AddBoundsToCells(double minX, double minY, double minZ, double maxX, double maxY, double maxZ,
        Dictionary<CollisionCell, List<Cuboidf>> output)
    {
        // Bounds X 0.5 to 2.0 give cells 0 and 1, with local spans 0.5 to 1 and 0 to 1. A maximum
        // of exactly 2.0 does not reach cell 2.
        int firstX = (int)Math.Floor(minX + CellBoundaryEpsilon), firstY = (int)Math.Floor(minY + CellBoundaryEpsilon);
        int firstZ = (int)Math.Floor(minZ + CellBoundaryEpsilon), lastX = (int)Math.Ceiling(maxX - CellBoundaryEpsilon) - 1;
        int lastY = (int)Math.Ceiling(maxY - CellBoundaryEpsilon) - 1, lastZ = (int)Math.Ceiling(maxZ - CellBoundaryEpsilon) - 1;
        for (int cellX = firstX; cellX <= lastX; ++cellX)
            for (int cellY = firstY; cellY <= lastY; ++cellY)
                for (int cellZ = firstZ; cellZ <= lastZ; ++cellZ)
                {
                    float x1 = (float)Math.Max(0, minX - cellX), y1 = (float)Math.Max(0, minY - cellY), z1 = (float)Math.Max(0, minZ - cellZ);
                    float x2 = (float)Math.Min(1, maxX - cellX), y2 = (float)Math.Min(1, maxY - cellY), z2 = (float)Math.Min(1, maxZ - cellZ);
                    // Slivers no thicker than the epsilon are skipped, so touching faces create no
                    // empty boxes.
                    if (x2 - x1 <= CellBoundaryEpsilon || y2 - y1 <= CellBoundaryEpsilon || z2 - z1 <= CellBoundaryEpsilon)
                        continue;
                    CollisionCell cell = new(cellX, cellY, cellZ);
                    if (!output.TryGetValue(cell, out List<Cuboidf>? boxes))
                    {
                        boxes = new List<Cuboidf>();
                        output[cell] = boxes;
                    }
                    boxes.Add(new Cuboidf(x1, y1, z1, x2, y2, z2));
                }
    }
}

/// <summary>
/// Block offset from the structure origin. Value equality lets it serve as a dictionary key.
/// </summary>
internal readonly record struct CollisionCell(int X, int Y, int Z);
