using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UniversalDisplayLib.Materials;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// Expands every handbook recipe that crafts a material-driven block into up to MaxCopies entries,
/// one per reachable combination of materials. Rewrites the recipe AssetLocations and ingredient codes so the existing
/// recipe pages render the block as its creator would craft it.
/// </summary>
public static class MaterialsHandbookPatch
{
    /// <summary>
    /// Caps how many material combinations one recipe may expand into; MaterialCopies asks
    /// CycleCombos for at most this many.
    /// </summary>
    private const int MaxCopies = 1;
    // Keeps the block's recipes in its material order: ConditionalWeakTable so it can't leak or interfere
    // with anything else's comparer, and StrongBox<int> so several clones may share one index.
    private static readonly ConditionalWeakTable<GridRecipe, StrongBox<int>> Order = new();

    /// <summary>
    /// Harmony prefix: replaces gridRecipes only when some row was filtered, expanded or dropped,
    /// so an unchanged page keeps the caller's own array.
    /// </summary>
    public static void Prefix(ICoreClientAPI api, ref GridRecipe[] gridRecipes)
    {
        if (gridRecipes == null) return;

        List<GridRecipe> expanded = new();
        bool changed = false;

        foreach (GridRecipe recipe in gridRecipes)
        {
            bool keep = true;
            GridRecipe shown = recipe;

            try
            {
                // Rows whose output carries material types that conflict with the rendered page
                // are left out of the result.
                if (!MatchesPage(recipe, CreatedByPagePatch.Page))
                {
                    // In rows intended for another page.
                    changed = true;

                    continue;
                }

                var letters = MaterialRecipes.LettersOf(recipe);

                if (letters.Count > 0 &&
                    MaterialRecipes.OutputUsesMaterials(recipe))
                {
                    // When copies are made they stand in for the original recipe, which is not
                    // added again.
                    List<GridRecipe> cycles = MaterialCopies(api, recipe, letters);

                    if (cycles.Count > 0)
                    {
                        expanded.AddRange(cycles);
                        changed = true;

                        continue;
                    }
                }

                // Ingredients must share the copied materials before the slot check, since
                // OnlyTheBlocksMaterials reads the types of the first copied ingredient.
                // Works on a clone so the shared game recipe keeps its own ingredient codes.
                GridRecipe copy = recipe.CopyAttributesFrom != null && UsesMaterials(recipe) ? recipe.Clone() : recipe;
                if (copy != recipe) copy.Attributes = recipe.Attributes;
                SpreadCopiedMaterials(copy);
                // If anything above throws, keep stays true and the original recipe is shown
                // unchanged.
                keep = OnlyTheBlocksMaterials(api, copy);
                shown = copy;
            }
            catch
            {
                // Handbook improvements are cosmetic: never break the handbook over them.
            }

            if (keep)
            {
                expanded.Add(shown);
                changed |= shown != recipe;
            }
            else
            {
                //? Drop it, nobody else should be creating the blocks like that while materials are in use.
                changed = true;
            }
        }

        if (changed)
        {
            // Assigning through ref swaps the array the handbook renders from.
            gridRecipes = expanded.ToArray();
        }
    }

    // True when this row belongs on the page it's being rendered for.
    public static bool MatchesPage(GridRecipe recipe, ItemStack page)
    {
        // With no page, or an output without material behaviour, there is nothing to match
        // against, so the row stays.
        if (page == null || !MaterialRecipes.OutputUsesMaterials(recipe))
        {
            return true;
        }

        // Recipes that copy attributes from an ingredient produce whatever the crafter puts in, so
        // they suit every page.
        if (recipe.CopyAttributesFrom != null)
        {
            return true;
        }

        if (recipe.Output?.ResolvedItemStack?.Collectible != page.Collectible)
        {
            return true;
        }

        Dictionary<string, string> wanted = BlockBehaviorMaterials.TypesOf(page.Attributes);
        Dictionary<string, string> actual = BlockBehaviorMaterials.TypesOf(recipe.Output?.ResolvedItemStack?.Attributes);

        // Only types present on both sides have to agree; a type the output lacks, or one the page
        // doesn't demand, never excludes the row.
        return actual.All(
            t => !wanted.TryGetValue(t.Key, out string wantedId) || wantedId == t.Value
        );
    }

    /// <summary>
    /// Harmony postfix: stably sorts the slideshow rows by the index stored in Order; rows without
    /// one sort last, and ties keep their original order.
    /// </summary>
    public static void Postfix(SlideshowGridRecipeTextComponent __instance)
    {
        try
        {
            GridRecipeAndUnnamedIngredients[] rows = __instance?.GridRecipesAndUnnamedIngredients;

            // Fewer than two rows have nothing to reorder.
            if (rows == null || rows.Length < 2) return;

            //? Only reorder recipes for this hack and only if none of the recipes have trait requirements.
            if (!rows.Any(r => r?.Recipe != null && Order.TryGetValue(r.Recipe, out _)))
            {
                return;
            }

            // Any row with a trait requirement leaves the whole order untouched.
            if (rows.Any(r => r?.Recipe?.RequiresTrait != null))
            {
                return;
            }

            GridRecipeAndUnnamedIngredients[] sorted = rows
                .Select((r, i) => (Row: r, Index: i))
                .OrderBy(x => x.Row?.Recipe != null && Order.TryGetValue(x.Row.Recipe, out StrongBox<int> position) ? position.Value : int.MaxValue)
                .ThenBy(x => x.Index)
                .Select(x => x.Row)
                .ToArray();

            // Copies back into the existing array so the component's own reference sees the new
            // order.
            Array.Copy(sorted, rows, rows.Length);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates up to MaxCopies copies of the recipe, one per combination of materials, with the material
    /// ingredients' codes narrowed to those materials.
    /// </summary>
    private static List<GridRecipe> MaterialCopies(ICoreClientAPI api, GridRecipe recipe, Dictionary<string, string> letters)
    {
        // Generated recipes based on material combos
        List<GridRecipe> cycled = new();

        // Now generate all the valid recipe combos based on the materials.
        MaterialsSystem materials = MaterialsSystem.Instance;

        // Without a materials system or resolved ingredients there is nothing to narrow, and the
        // caller then keeps the original recipe.
        if (materials == null || recipe.ResolvedIngredients == null)
        {
            return cycled;
        }

        string domain = recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain;

        var usableMaterials = letters.Values.Distinct().ToList();

        var demandedTypes = CreatedByPagePatch.Page == null
            ? null
            : BlockBehaviorMaterials.TypesOf(CreatedByPagePatch.Page.Attributes);

        // Combinations come back as type to material-name maps; demandedTypes narrows them to the
        // page's materials when a page is set.
        List<Dictionary<string, string>> combos = materials.CycleCombos(api.World, usableMaterials, domain, demandedTypes, MaxCopies);

        foreach (var combo in combos)
        {
            GridRecipe copy = recipe.Clone();

            // Shares the original's attribute tree rather than relying on what Clone copies.
            copy.Attributes = recipe.Attributes;

            MaterialRecipes.Remember(copy, letters);

            bool ok = true;

            foreach (CraftingRecipeIngredient ingredient in copy.ResolvedIngredients)
            {
                if (ingredient?.Id == null || !letters.TryGetValue(ingredient.Id, out string type))
                {
                    continue;
                }

                AssetLocation itemPattern = new(materials.Get(type, combo[type], domain).Item);

                // A combination whose item the ingredient's wildcard can't accept makes the whole
                // copy invalid, so it is skipped.
                if (!WildcardUtil.Match(ingredient.Code, itemPattern, ingredient.AllowedVariants))
                {
                    ok = false;

                    break;
                }

                ingredient.Code = itemPattern;
            }

            if (ok)
            {
                // The index is the copy's position among the accepted copies, so skipped
                // combinations leave no gaps in the order.
                Order.AddOrUpdate(copy, new StrongBox<int>(cycled.Count));
                cycled.Add(copy);
            }
        }

        return cycled;
    }

    /// <summary>
    /// Keep the recipe only if every material slot still ends up holding a block that some material of that type may be.
    /// </summary>
    /// <returns>True if there are no material slots or every material slot holds a block that some material of that type may be.</returns>
    private static bool OnlyTheBlocksMaterials(ICoreClientAPI api, GridRecipe recipe)
    {
        string id = recipe?.CopyAttributesFrom;

        CraftingRecipeIngredient[] slots = recipe?.ResolvedIngredients;

        MaterialsSystem materials = MaterialsSystem.Instance;

        // Recipes that copy no attributes, or whose output lacks the materials behaviour, are
        // always kept.
        if (id == null || slots == null || materials == null || !UsesMaterials(recipe))
        {
            return true;
        }

        CraftingRecipeIngredient first = slots.FirstOrDefault(
            c => c?.Id == id &&
            c.ResolvedItemStack != null &&
            BlockBehaviorMaterials.TypesOf(c.ResolvedItemStack.Attributes).Count > 0
            );

        if (first == null)
        {
            return true;
        }

        Dictionary<string, string> wanted = BlockBehaviorMaterials.TypesOf(first.ResolvedItemStack.Attributes);

        //! Find the domain of the mod.
        string domain = recipe.Output?.ResolvedItemStack?.Collectible?.Code?.Domain;

        foreach (CraftingRecipeIngredient slot in slots)
        {
            if (slot?.Code == null) continue;

            //? Checking material box types
            if (slot.MatchingType == EnumRecipeMatchType.Exact)
            {
                if (materials.TryMaterialOfItem(slot.Code,
                        out string kind,
                        out string current,
                        domain)
                    && wanted.TryGetValue(kind, out string demanded) && demanded != current)
                {
                    // An exact item belonging to a different material of a demanded type cannot
                    // craft the block as shown.
                    return false;
                }

                continue;
            }

            //? Checking possible material types, (material combinations).
            foreach (var (type, name) in wanted)
            {
                if (!materials.IsItemPatternOf(type, slot.Code, domain))
                {
                    continue;
                }

                MaterialDefinition material = materials.Get(type, name, domain);

                string item = material?.Item;

                if (string.IsNullOrEmpty(item))
                {
                    // A material with no item gives nothing to narrow to; later types are not
                    // tried for this slot.
                    break;
                }

                AssetLocation itemPattern = new(item);

                if (!WildcardUtil.Match(slot.Code, itemPattern, slot.AllowedVariants))
                {
                    return false;
                }

                // The slot code is narrowed only when the pattern resolves to a registered item or
                // block, so the page doesn't render an unknown stack.
                if (api?.World?.GetItem(itemPattern) == null &&
                    api?.World?.GetBlock(itemPattern) == null)
                {
                    break;
                }

                slot.Code = itemPattern;

                // Each slot is narrowed by the first type whose item pattern it matches.
                break;
            }
        }

        return true;
    }

    // True when the recipe's output is a block with the materials behavior.
    private static bool UsesMaterials(GridRecipe recipe)
    {
        return (recipe.Output?.ResolvedItemStack?.Collectible as Block)
            ?.GetBehavior<BlockBehaviorMaterials>() != null;
    }

    /// <summary>
    /// Copies the material types of the first copied ingredient onto every other ingredient with the same id.
    /// </summary>
    /// <param name="recipe">Recipe with ids and Ingredients.</param>
    private static void SpreadCopiedMaterials(GridRecipe recipe)
    {
        string id = recipe?.CopyAttributesFrom;

        CraftingRecipeIngredient[] slots = recipe?.ResolvedIngredients;

        if (id == null || slots == null)
        {
            return;
        }

        // Passes true to GetCollectibleBehavior, unlike UsesMaterials, which checks only the
        // block's own behaviours.
        if (recipe.Output?.ResolvedItemStack?.Collectible?.GetCollectibleBehavior<BlockBehaviorMaterials>(true) == null)
        {
            return;
        }

        // All ingredients with matching ids.
        List<CraftingRecipeIngredient> copies = slots.Where(
            c => c?.Id == id && c.ResolvedItemStack != null
            ).ToList();

        CraftingRecipeIngredient first = copies.FirstOrDefault(
            c => BlockBehaviorMaterials.TypesOf(c.ResolvedItemStack.Attributes).Count > 0
            );

        if (first == null)
        {
            return;
        }

        var wanted = BlockBehaviorMaterials.TypesOf(first.ResolvedItemStack.Attributes);

        foreach (CraftingRecipeIngredient each in copies)
        {
            if (each == first)
            {
                continue;
            }

            ItemStack stack = each.ResolvedItemStack;

            // Writes into a clone so a tree shared with another stack isn't changed; a stack with
            // no attributes gets a new tree.
            ITreeAttribute attrs = stack.Attributes?.Clone() ?? new TreeAttribute();

            BlockBehaviorMaterials.WriteTypes(attrs, wanted);

            stack.Attributes = attrs;
        }
    }
}
