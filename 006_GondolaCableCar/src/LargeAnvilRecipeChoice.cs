/*
 * Pairs a recipe id with its output and ingredient stacks.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace GondolaCableCar;

internal sealed record LargeAnvilRecipeChoice(int Id, ItemStack Output, ItemStack Ingredient);
