/*
 * Drives a vanilla BlockEntityAnvil owned by a LargeNativeWorkplace: placing, recipe choice,
 * taking, rotating and striking the workpiece, reaching the anvil's non-public members through
 * delegates and field refs bound once. Each method first checks its inputs and the anvil state and
 * returns false without changing anything when a check fails; on success it calls
 * owner.Boundary.MarkChanged and returns true. Striking maps a mode number to a hit, split or
 * upset whose direction is turned by the player's yaw, then clears the workspace once no voxel of
 * value 1 remains.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeAnvilProcessing
{
    /// <summary>
    /// Open delegates over the anvil's non-public methods, so each call passes the anvil itself as
    /// the first argument.
    /// </summary>
    private static readonly System.Action<BlockEntityAnvil> Clear
        = AccessTools.Method(typeof(BlockEntityAnvil), "clearWorkSpace").CreateDelegate<System.Action<BlockEntityAnvil>>();
    private static readonly System.Action<BlockEntityAnvil> RebuildSelection
        = AccessTools.Method(typeof(BlockEntityAnvil), "RegenMeshAndSelectionBoxes").CreateDelegate<System.Action<BlockEntityAnvil>>();
    private static readonly System.Func<BlockEntityAnvil, bool, bool> Rotate
        = AccessTools.Method(typeof(BlockEntityAnvil), "RotateWorkItem").CreateDelegate<System.Func<BlockEntityAnvil, bool, bool>>();
    /// <summary>
    /// Field refs return the field by reference, which lets lines such as WorkStack(anvil) =
    /// positioned assign the private field directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<BlockEntityAnvil, ItemStack?> WorkStack
        = AccessTools.FieldRefAccess<BlockEntityAnvil, ItemStack?>("workItemStack");
    private static readonly AccessTools.FieldRef<BlockEntityAnvil, ItemStack?> CancelStack
        = AccessTools.FieldRefAccess<BlockEntityAnvil, ItemStack?>("returnOnCancelStack");
    private static readonly AccessTools.FieldRef<BlockEntityAnvil, int> Rotation
        = AccessTools.FieldRefAccess<BlockEntityAnvil, int>("rotation");
    internal static bool TryPlaceWorkpiece(LargeNativeWorkplace owner, ItemStack? supplied)
    {
        BlockEntity native = owner.Native;
        if (native is not BlockEntityAnvil anvil || supplied is null || supplied.StackSize <= 0)
            return false;
        // A one-item clone is checked and stored, so the caller's supplied stack is not changed by
        // this method.
        ItemStack stack = supplied.Clone();
        stack.StackSize = 1;
        IAnvilWorkable? workable = stack.Collectible.GetCollectibleInterface<IAnvilWorkable>();
        // Placement is refused when the item needs a higher metal tier than the anvil has, or when
        // the anvil already holds a blister steel work item.
        if (workable is null || workable.GetRequiredAnvilTier(stack) > anvil.OwnMetalTier || anvil.WorkItemStack?.Collectible is ItemWorkItem { isBlisterSteel: true })
            return false;
        ItemStack? positioned = workable.TryPlaceOn(stack, anvil);
        if (positioned is null)
            return false;
        // Only when the anvil is empty is the positioned stack stored here, with its rotation
        // attribute copied into the anvil's rotation field.
        if (anvil.WorkItemStack is null)
        {
            WorkStack(anvil) = positioned;
            Rotation(anvil) = positioned.Attributes.GetInt("rotation");
        }
        System.Collections.Generic.List<SmithingRecipe> recipes = workable.GetMatchingRecipes(stack);
        // A selected recipe that no longer matches is replaced: a single match is picked outright,
        // while zero or two or more matches give -1, leaving none selected.
        if (!recipes.Any(r => r.RecipeId == anvil.SelectedRecipeId))
            anvil.SelectedRecipeId = recipes.Count == 1 ? recipes[0].RecipeId : -1;
        // The one-item clone becomes the stack the anvil returns on cancel.
        CancelStack(anvil) = stack;
        RebuildSelection(anvil);
        anvil.CheckIfFinished(null!);
        owner.Boundary.MarkChanged();
        return true;
    }
    internal static bool TrySelectRecipe(LargeNativeWorkplace owner, int recipeId)
    {
        // A recipe can be chosen only while a work item is present and none is selected yet; a
        // negative id is refused.
        if (owner.Native is not BlockEntityAnvil anvil || anvil.WorkItemStack is null || recipeId < 0 || anvil.SelectedRecipeId >= 0)
            return false;
        IAnvilWorkable? workable = anvil.WorkItemStack.Collectible.GetCollectibleInterface<IAnvilWorkable>();
        // The id must exist among the API's smithing recipes and must also match the current work
        // item.
        if (workable is null || !owner.Boundary.Api.GetSmithingRecipes().Any(r => r.RecipeId == recipeId)
            || !workable.GetMatchingRecipes(anvil.WorkItemStack).Any(r => r.RecipeId == recipeId))
            return false;
        anvil.SelectedRecipeId = recipeId;
        owner.Boundary.MarkChanged();
        return true;
    }
    internal static bool TryTakeWorkpiece(LargeNativeWorkplace owner)
    {
        if (owner.Native is not BlockEntityAnvil anvil || anvil.WorkItemStack is null)
            return false;
        anvil.ditchWorkItemStack(null!);
        owner.Boundary.MarkChanged();
        return true;
    }
    internal static bool TryRotateWorkpiece(LargeNativeWorkplace owner, bool counterClockwise)
    {
        // Rotate reports whether the anvil turned the work item; when it returns false nothing is
        // marked changed.
        if (owner.Native is not BlockEntityAnvil anvil || anvil.WorkItemStack is null || !Rotate(anvil, counterClockwise))
            return false;
        owner.Boundary.MarkChanged();
        return true;
    }
    internal static bool TryStrike(LargeNativeWorkplace owner, int x, int y, int z, int mode, float localPlayerYaw)
    {
        // Coordinates must fall within 16 by 6 by 16 and mode within 0 to 5, and the unsigned
        // casts also reject negatives, since x = -1 becomes a huge uint. The target voxel must be
        // non-empty, a recipe selected, and the anvil able to work the current item.
        if (owner.Native is not BlockEntityAnvil anvil || (uint)x >= 16
            || (uint)y >= 6 || (uint)z >= 16
            || (uint)mode > 5
            || !float.IsFinite(localPlayerYaw) || anvil.WorkItemStack is null || anvil.Voxels[x, y, z] == 0
            || anvil.SelectedRecipe is null || !anvil.CanWorkCurrent)
            return false;
        Vec3i position = new(x, y, z);
        // Mode 0 hits, mode 5 splits, and modes 1 to 4 upset toward north, east, south or west.
        if (mode == 0)
            anvil.OnHit(position);
        else if (mode == 5)
            anvil.OnSplit(position);
        else
            anvil.OnUpset(position, (mode switch { 1 => BlockFacing.NORTH, 2 => BlockFacing.EAST, 3 => BlockFacing.SOUTH, _ => BlockFacing.WEST })
                .FaceWhenRotatedBy(0, GameMath.Mod(localPlayerYaw, (float)System.Math.PI * 2) - (float)System.Math.PI, 0));
        // The scan looks for any voxel of value 1; exists stops the two outer loops and break ends
        // the inner one after the first find.
        bool exists = false;
        byte[,,] v = anvil.Voxels;
        for (int xi = v.GetLowerBound(0); xi <= v.GetUpperBound(0) && !exists; xi++)
            for (int yi = v.GetLowerBound(1); yi <= v.GetUpperBound(1) && !exists; yi++)
                for (int zi = v.GetLowerBound(2); zi <= v.GetUpperBound(2); zi++)
                    if (v[xi, yi, zi] == 1)
                    {
                        exists = true;
                        break;
                    }
        // With no such voxel left the workspace is cleared; otherwise selection boxes are rebuilt
        // and completion is checked.
        if (!exists)
            Clear(anvil);
        else
        {
            RebuildSelection(anvil);
            anvil.CheckIfFinished(null!);
        }
        owner.Boundary.MarkChanged();
        return true;
    }
}
