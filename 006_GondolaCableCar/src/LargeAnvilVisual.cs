/*
 * Rebuilds a view of a module's anvil from its saved state: the current voxel grid, the selected
 * recipe's voxels if there is one, the input stack, and one world-space box per filled voxel for
 * picking. Read validates the state, loads it into a detached BlockEntityAnvil, and borrows that
 * entity's non-public selection-box method through a cached delegate. Each filled voxel gets a
 * stable index from VoxelIndex, which TryVoxel uses to find its box again.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

internal sealed class LargeAnvilVisual
{
    /// <summary>
    /// Indices run from 512 for (0,0,0) to 2047 for (15,5,15); for example (1,2,3) gives 512 + 8 *
    /// 16 + 3 = 643.
    /// </summary>
    internal static int VoxelIndex(int x, int y, int z)
    {
        return VoxelBase + ((x * 6 + y) * 16) + z;
    }
    internal static LargeAnvilVisual Read(ICoreAPI api, LargeHouseModulePlacement placement,
        TreeAttribute state)
    {
        ITreeAttribute workplace = state.GetTreeAttribute("workplace");
        ITreeAttribute native = workplace?.GetTreeAttribute("native");
        // Only anvil placements whose native state holds exactly 384 voxel bytes are read;
        // anything else returns null.
        if (placement.Kind != LargeHouseModuleKind.Anvil || native == null ||
            native.GetBytes("voxels") is not { Length: 384 })
        {
            return null;
        }
        ItemStack input = native.GetItemstack("workItemStack")?.Clone();
        if (input == null || !input.ResolveBlockOrItem(api.World))
        {
            return null;
        }
        int rotation = native.GetInt("rotation");
        if (rotation is not (0 or 90 or 180 or 270))
        {
            return null;
        }
        Block block = api.World.GetBlock(new AssetLocation(workplace.GetString("block")));
        // The exact type is compared, so subclasses of BlockAnvil are rejected.
        if (block?.GetType() != typeof(BlockAnvil))
        {
            return null;
        }
        var entity = new BlockEntityAnvil { Block = block };
        entity.FromTreeAttributes(native.Clone(), api.World);
        entity.Api = api;
        Cuboidf[] selection = Selection(entity, null, null);
        var targets = new List<LargeAnvilVoxel>();
        // Box 0 is skipped; the counter pairs each filled voxel, in this x, y, z loop order, with
        // the next selection box, so the loops must follow the order of that array.
        int box = 1;
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 6; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    if (entity.Voxels[x, y, z] == 0)
                    {
                        continue;
                    }
                    targets.Add(new LargeAnvilVoxel(
                        VoxelIndex(x, y, z),
                        x,
                        y,
                        z,
                        LargeHousePicking.Transform(
                            selection[box++],
                            placement.Cell,
                            placement.Rotation)));
                }
            }
        }
        // A negative selected recipe id means no recipe is chosen, and Recipe stays null.
        bool[,,] recipe = entity.SelectedRecipeId < 0 ? null : entity.recipeVoxels;
        return new LargeAnvilVisual(placement, input, entity.Voxels, recipe, targets);
    }
    private LargeAnvilVisual(LargeHouseModulePlacement placement, ItemStack stack,
        byte[,,] voxels, bool[,,] recipe, List<LargeAnvilVoxel> targets)
    {
        Placement = placement;
        Stack = stack;
        Voxels = voxels;
        Recipe = recipe;
        Targets = targets.AsReadOnly();
    }
    internal bool TryVoxel(int index, out LargeAnvilVoxel voxel)
    {
        foreach (LargeAnvilVoxel candidate in Targets)
        {
            if (candidate.Index == index)
            {
                voxel = candidate;
                return true;
            }
        }
        voxel = default;
        return false;
    }
    internal LargeHouseModulePlacement Placement { get; }
    internal ItemStack Stack { get; }
    internal byte[,,] Voxels { get; }
    internal bool[,,] Recipe { get; }
    internal IReadOnlyList<LargeAnvilVoxel> Targets { get; }
    /// <summary>
    /// Created once from BlockEntityAnvil's non-public GetSelectionBoxes; Read passes null for the
    /// block accessor and position.
    /// </summary>
    private static readonly Func<BlockEntityAnvil, IBlockAccessor, BlockPos, Cuboidf[]> Selection =
        AccessTools.Method(typeof(BlockEntityAnvil), "GetSelectionBoxes")
            .CreateDelegate<Func<BlockEntityAnvil, IBlockAccessor, BlockPos, Cuboidf[]>>();
    private const int VoxelBase = 512;
}

/// <summary>One block of one source voxel.</summary>
internal readonly record struct LargeAnvilVoxel(
    int Index,
    int X,
    int Y,
    int Z,
    Cuboidd Box);
