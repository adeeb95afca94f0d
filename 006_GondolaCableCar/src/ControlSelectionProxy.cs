/*
 * Lets clicks on the one or two blocks above a station control reach that control. Boxes looks one
 * and two blocks down for a control block with the same owner as the clicked block and shifts its
 * selection boxes up into the clicked cell. Select puts these proxy boxes ahead of the block's own
 * boxes, and Interact maps a selection index back to the control below and forwards the click
 * there. ControlSelectionTolerance replaces a control's boxes with one centred column box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class ControlSelectionProxy
{
    private static IEnumerable<(BlockPos Position, Cuboidf Box)> Boxes(IBlockAccessor accessor, BlockPos pos)
    {
        for (var height = 1; height <= 2; height++)
        {
            var below = pos.AddCopy(0, -height, 0);
            var controller = accessor.GetBlock(below);
            if (controller is not (BlockStationControlLever or BlockSmallStationControl or BlockCeilingStationControl)
                || !SameOwner(accessor.GetBlockEntity(pos), accessor.GetBlockEntity(below))) continue;
            foreach (var box in controller.GetSelectionBoxes(accessor, below))
            {
                // Boxes are clipped to the clicked cell: a box spanning Y 0.5 to 1.8 becomes 0 to
                // 0.8 one block up, and two blocks up its top is -0.2, so it is skipped.
                var minimum = Math.Max(0, box.Y1 - height);
                var maximum = Math.Min(1, box.Y2 - height);
                if (maximum > minimum)
                    yield return (below, new Cuboidf(
                        box.X1,
                        minimum,
                        box.Z1,
                        box.X2,
                        maximum,
                        box.Z2));
            }
        }
    }

    private static bool SameOwner(BlockEntity upper, BlockEntity lower)
    {
        if (upper is BlockEntitySmallStructure small && lower is BlockEntitySmallStructure lowerSmall)
            return small.Structure?.Id is { } id && id == lowerSmall.Structure?.Id;
        // Other entities match by owner position; an entity with no owner position never matches.
        return OwnerPosition(upper) is { } pos && pos.Equals(OwnerPosition(lower));
    }

    internal static Cuboidf[] Select(IBlockAccessor accessor, BlockPos pos, Cuboidf[] original)
    {
        var extra = Boxes(accessor, pos).Select(p => p.Box).ToArray();
        // Proxy boxes come first, so their indices equal those in Boxes, which Interact relies on.
        return extra.Length == 0 ? original : extra.Concat(original).ToArray();
    }

    internal static bool Interact(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        // Clicks made with a route planner or cable spool in hand are not forwarded.
        if (ItemRoutePlanner.IsHeldBy(player) || ItemCableSpool.IsHeldBy(player)) return false;
        var boxes = Boxes(world.BlockAccessor, selection.Position).ToArray();
        // Indices past the proxy boxes belong to the block's own boxes and are left to its normal
        // handling.
        if (selection.SelectionBoxIndex < 0 || selection.SelectionBoxIndex >= boxes.Length)
            return false;
        var real = boxes[selection.SelectionBoxIndex].Position;
        var forwarded = selection.Clone();
        forwarded.Position = real;
        // The control sees the click as aimed at its own position with box index 0.
        forwarded.SelectionBoxIndex = 0;
        return world.BlockAccessor.GetBlock(real).OnBlockInteractStart(world, player, forwarded);
    }

    internal static BlockPos OwnerPosition(BlockEntity entity) => entity switch
    {
        BlockEntityStructurePart part => part.MasterPosition,
        BlockEntityStationPowerPort port => port.MasterPosition,
        BlockEntityCableNode node => node.Pos,
        _ => null,
    };
}

internal static class ControlSelectionTolerance
{
    /// <summary>Keeps controller hit boxes near the clicked structure.</summary>
    internal static Cuboidf[] Expand(Cuboidf[] boxes)
    {
        if (boxes.Length == 0) return boxes;
        var minX = boxes.Min(b => b.X1);
        var maxX = boxes.Max(b => b.X2);
        // Boxes spanning X 0 to 1 give centre 0.5 and a column from 0.15625 to 0.84375; the top is
        // raised a quarter block above the highest box.
        var centerX = (minX + maxX) / 2f;
        var centerZ = (boxes.Min(b => b.Z1) + boxes.Max(b => b.Z2)) / 2f;
        return
        [
            new Cuboidf(
                centerX - .34375f,
                boxes.Min(b => b.Y1),
                centerZ - .34375f,
                centerX + .34375f,
                boxes.Max(b => b.Y2) + .25f,
                centerZ + .34375f),
        ];
    }
}
