/*
 * Answers geometry questions about large towers: which footprint cells keep their ground block,
 * which cells hold the ladder, and whether a point touches a sheave roller. Surface towers use
 * fixed model-space bounds. Diagonal towers use sets that InitializeDiagonal builds once from the
 * shape. Until it runs, diagonal ground preservation is off and diagonal ladder and roller checks
 * find nothing. Each query first turns the offset back by the node's quarter turns into model
 * space.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

static class TowerFeatures {
    static HashSet<CollisionCell>? diagonalGround;
    static HashSet<CollisionCell> diagonalLadder = [];
    static Cuboidf[] diagonalRoller = [];
    /// <summary>
    /// The cell is tested on axes turned 45 degrees, with a ≈ 0.707. For example, (4,0) gives 2.83
    /// on both axes and lies inside. (4,4) gives 5.66 across x + z, which is over 3.21, so it lies
    /// outside.
    /// </summary>
    internal static bool InDiagonalFootprint(int x, int z) { double a = Math.Sqrt(.5); return Math.Abs((x - z) * a) <= 3.5 + a && Math.Abs((x + z) * a) <= 2.5 + a; }
    internal static void InitializeDiagonal(ShapeElement[] elements, Dictionary<CollisionCell, Cuboidf[]> map) {
        diagonalGround = [.. map.Keys.Where(c => c.Y is >= 0 and < 2)];
        diagonalLadder = [.. LargeStructureCollision.BuildShapeCollisionMap([.. elements.Where(e => e.Name?.StartsWith("Maintenance ladder ", StringComparison.Ordinal) ?? false)], 0, 45f).Keys];
        // Each roller box is shifted by its cell key, giving one flat list of structure-local
        // boxes. This lets IsRollerPoint test a point without first finding its cell.
        diagonalRoller = [.. LargeStructureCollision.BuildShapeCollisionMap([.. elements.Where(e => e.Name?.StartsWith("Sheave running drum", StringComparison.Ordinal) is true || e.Name?.StartsWith("Sheave left flange", StringComparison.Ordinal) is true || e.Name?.StartsWith("Sheave right flange", StringComparison.Ordinal) is true || e.Name?.StartsWith("Sheave projecting hub", StringComparison.Ordinal) is true)], 0, 45f).SelectMany(cell => cell.Value.Select(b => new Cuboidf(cell.Key.X + b.X1, cell.Key.Y + b.Y1, cell.Key.Z + b.Z1, cell.Key.X + b.X2, cell.Key.Y + b.Y2, cell.Key.Z + b.Z2)))];
    }
    internal static bool IsLargeTower(BlockEntityCableNode node) => node.Kind == GondolaNodeKind.Tower && node.StructureStyle is GondolaStructureStyle.Surface or GondolaStructureStyle.Diagonal && node.LayoutVersion >= 3;
    internal static bool PreserveGround(GondolaNodeKind kind, GondolaStructureStyle style, BlockPos offset, int turns) {
        if (kind != GondolaNodeKind.Tower) return false;
        BlockPos local = GondolaUtil.RotateOffset(offset, -turns);
        // Diagonal towers keep ground at base cells that the shape's collision leaves empty: y 0
        // or 1, within 4 of the centre, and never the origin.
        if (style == GondolaStructureStyle.Diagonal) return diagonalGround is not null && local.Y is >= 0 and < 2 && Math.Abs(local.X) <= 4 && Math.Abs(local.Z) <= 4 && (local.X != 0 || local.Y != 0 || local.Z != 0) && !diagonalGround.Contains(new(local.X, local.Y, local.Z));
        if (style != GondolaStructureStyle.Surface) return false;
        bool sheet = local.Y is >= 0 and < 2 && Math.Abs(local.X) <= 3 && Math.Abs(local.Z) <= 1;
        // For example, local (0,0,2) misses the sheet band because |z| is 2, but it falls in the
        // narrow cable strip, so it is preserved. Local (0,1,2) is in neither region.
        bool cable = local.Y == 0 && ((Math.Abs(local.X) <= 3 && Math.Abs(local.Z) <= 1) || (Math.Abs(local.X) <= 1 && Math.Abs(local.Z) <= 2));
        return (sheet || cable) && (local.X != 0 || local.Y != 0 || local.Z != 0);
    }
    internal static bool IsRollerPoint(Vec3d world, BlockPos origin, int turns, GondolaStructureStyle style = GondolaStructureStyle.Surface) {
        (double x, double z) = LargeStructureCollision.RotateModelPoint(world.X - origin.X, world.Z - origin.Z, -turns);
        // Each roller box is widened by 1/64 of a block on every side.
        if (style == GondolaStructureStyle.Diagonal) { double y = world.Y - origin.Y; return diagonalRoller.Any(b => x >= b.X1 - .015625 && x <= b.X2 + .015625 && y >= b.Y1 - .015625 && y <= b.Y2 + .015625 && z >= b.Z1 - .015625 && z <= b.Z2 + .015625); }
        double pixelY = (world.Y - origin.Y) * 16;
        // Surface rollers span x 0 to 1, with z widened by 1/16 on each side, between 178 and 195
        // pixels up, which is about 11.1 to 12.2 blocks.
        return double.IsFinite(pixelY) && x is >= 0 and <= 1 && z is >= -.0625 and <= 1.0625 && pixelY is >= 178 and <= 195;
    }
    internal static bool IsLadderCell(BlockPos offset, int turns, GondolaStructureStyle style = GondolaStructureStyle.Surface) {
        BlockPos local = GondolaUtil.RotateOffset(offset, -turns);
        if (style == GondolaStructureStyle.Diagonal) return diagonalLadder.Contains(new(local.X, local.Y, local.Z));
        if (local.Y is < 0 or > 12) return false;
        double top = Math.Max(3, local.Y * 16), bottom = Math.Min(206, (local.Y + 1) * 16);
        // Each ladder edge shifts with height by sin(π/45) in x and sin(π/60) in z. At y = 0, top
        // 3 and bottom 16 give x1 = x2 = -3 and z1 = z2 = -2, a single cell. At y = 12 the cell is
        // (-2, 12, -2).
        int x1 = (int)Math.Floor((-45 + top * Math.Sin(Math.PI / 45)) / 16), x2 = (int)Math.Floor((-35 + bottom * Math.Sin(Math.PI / 45)) / 16), z1 = (int)Math.Floor((-31.95 + top * Math.Sin(Math.PI / 60)) / 16), z2 = (int)Math.Floor((-31.1 + bottom * Math.Sin(Math.PI / 60)) / 16);
        return local.X >= x1 && local.X <= x2 && local.Z >= z1 && local.Z <= z2;
    }
    internal static bool IsLadderBlock(IWorldAccessor world, BlockPos pos) {
        BlockEntityCableNode? node = GondolaUtil.ResolveCableNode(world, pos); if (node is null || !IsLargeTower(node)) return false;
        BlockPos origin = node.StructureOrigin;
        return IsLadderCell(new(pos.X - origin.X, pos.Y - origin.Y, pos.Z - origin.Z), node.QuarterTurns, node.StructureStyle);
    }
    internal static void ReleaseOldGround(BlockEntityCableNode node) {
        if (node.Api?.Side != EnumAppSide.Server || !IsLargeTower(node) || node.StructureStyle != GondolaStructureStyle.Surface) return;
        BlockPos origin = node.StructureOrigin;
        // This box covers both preserve regions in model space. Each offset is turned into world
        // space here and turned back inside PreserveGround. Only structure parts whose master is
        // this node are cleared to block id 0.
        for (int x = -3; x <= 3; x++) for (int y = 0; y < 2; y++) for (int z = -2; z <= 2; z++) {
                    BlockPos offset = GondolaUtil.RotateOffset(new(x, y, z), node.QuarterTurns, origin.dimension);
                    if (!PreserveGround(node.Kind, node.StructureStyle, offset, node.QuarterTurns)) continue;
                    BlockPos pos = GondolaUtil.AddOffset(origin, offset);
                    if (node.Api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityStructurePart part && part.MasterPosition.Equals(node.Pos)) node.Api.World.BlockAccessor.SetBlock(0, pos);
                }
    }
}
