/*
 * Builds the list of smithing recipes a player may still pick for the anvil work saved in a
 * module's state tree. Each recipe's output is paired with a work item stack sized for that
 * recipe. It reads the nested "workplace" and "native" trees and rebuilds the input stack,
 * carrying over the shaped voxels when the input is already a work item. It then asks the input's
 * anvil-workable interface for matching recipes, and each one must also pass the game's
 * recipe-match event for that player. Missing or unusable state yields an empty array, not an
 * error.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

internal static class LargeAnvilRecipes
{
    internal static LargeAnvilRecipeChoice[] Choices(ICoreAPI api, IPlayer player, TreeAttribute state)
    {
        ITreeAttribute workplace = state.GetTreeAttribute("workplace");
        ITreeAttribute native = workplace?.GetTreeAttribute("native");
        // A selected recipe id of zero or more means a choice was already made, so nothing is
        // offered; -1 is the default when the key is absent.
        if (native == null || native.GetInt("selectedRecipeId", -1) >= 0)
        {
            return Array.Empty<LargeAnvilRecipeChoice>();
        }
        ItemStack input = (workplace.GetItemstack("anvilInput") ??
            native.GetItemstack("workItemStack"))?.Clone();
        if (input == null || !input.ResolveBlockOrItem(api.World))
        {
            return Array.Empty<LargeAnvilRecipeChoice>();
        }
        if (input.Collectible is ItemWorkItem)
        {
            byte[] voxels = native.GetBytes("voxels");
            if (voxels != null)
            {
                input.Attributes.SetBytes("voxels", (byte[])voxels.Clone());
            }
        }
        IAnvilWorkable workable = input.Collectible.GetCollectibleInterface<IAnvilWorkable>();
        if (workable == null)
        {
            return Array.Empty<LargeAnvilRecipeChoice>();
        }
        // A cost of zero or less would break the stack size division below, so such inputs offer
        // nothing.
        int cost = workable.VoxelCountForHandbook(input);
        if (cost <= 0)
        {
            return Array.Empty<LargeAnvilRecipeChoice>();
        }
        var choices = new List<LargeAnvilRecipeChoice>();
        foreach (SmithingRecipe recipe in workable.GetMatchingRecipes(input))
        {
            if (recipe.Output?.ResolvedItemstack == null ||
                recipe.Voxels == null ||
                !api.Event.TriggerMatchesRecipe(
                    player,
                    recipe,
                    new ItemSlot[] { new DummySlot(input.Clone()) }))
            {
                continue;
            }
            // Example: a recipe with 42 filled voxels and a cost of 10 gives ceil(4.2) = 5 items
            // in the work stack.
            ItemStack workItem = input.GetEmptyClone();
            // Match the current anvil's rounded finished weight.
            workItem.StackSize = (int)Math.Ceiling(
                recipe.Voxels.Cast<bool>().Count(v => v) / (double)cost);
            choices.Add(new LargeAnvilRecipeChoice(
                recipe.RecipeId,
                recipe.Output.ResolvedItemstack.Clone(),
                workItem));
        }
        return choices.ToArray();
    }
}
