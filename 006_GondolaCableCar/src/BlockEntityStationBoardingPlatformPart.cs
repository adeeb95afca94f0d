/*
 * Marks a non-master block of a station boarding platform by storing its master block's position,
 * which the master compares against its own before clearing this block. The position is copied
 * when configured, saved as four integers including the dimension, and rebuilt from them on load.
 * Rendering goes through the construction utility, just as it does for the master.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

public sealed class BlockEntityStationBoardingPlatformPart : BlockEntity
{
    private BlockPos masterPosition = new(0);

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessellator)
    {
        return BEBehaviorConstructionUtility.Tessellate(this, Block, mesher, tessellator);
    }

    internal BlockPos MasterPosition => masterPosition;

    internal void Configure(BlockPos master)
    {
        // Copying keeps later changes to the caller's BlockPos from moving this reference.
        masterPosition = master.Copy();
        MarkDirty(true);
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetInt("masterX", masterPosition.X);
        tree.SetInt("masterY", masterPosition.Y);
        tree.SetInt("masterZ", masterPosition.Z);
        tree.SetInt("masterDimension", masterPosition.dimension);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        masterPosition = new BlockPos(
            tree.GetInt("masterX"),
            tree.GetInt("masterY"),
            tree.GetInt("masterZ"),
            tree.GetInt("masterDimension"));
    }
}
