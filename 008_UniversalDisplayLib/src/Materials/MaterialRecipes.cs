using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace UniversalDisplayLib.Materials;

/// <summary>
/// Grid recipes that know the materials. The recipe JSON is the hand-written part; this turns a
/// crafted grid into the stored attributes.
/// </summary>
public static class MaterialRecipes
{
    /// <summary>
    /// The recipe attribute key whose value maps each grid letter to a material kind.
    /// </summary>
    public const string Key = KitSettings.RecipeKey;
    internal static ILogger? Logger;

    static readonly ConditionalWeakTable<GridRecipe, Dictionary<string, string>> letters = new();
    static readonly Dictionary<string, string> none = [];

    /// <summary>
    /// Which material each letter of a grid recipe means, read from the recipe's attributes.
    /// </summary>
    public static Dictionary<string, string> LettersOf(GridRecipe? recipe)
    {
        if (recipe == null) return none;
        // Parsed once per recipe and cached weakly; a missing or malformed key caches the shared
        // empty map.
        return letters.GetValue(recipe, r =>
        {
            var json = r.Attributes?[Key];
            if (json == null || !json.Exists) return none;
            // Bad JSON is treated as "no letters" rather than failing recipe handling.
            try { return json.AsObject<Dictionary<string, string>>() ?? none; }
            catch { return none; }
        });
    }

    /// <summary>A merged copy shares nothing of its own, so it inherits its sources' letters.</summary>
    internal static void Remember(GridRecipe? copy, Dictionary<string, string>? map)
    {
        // AddOrUpdate overwrites any letters the copy had already been given.
        if (copy != null && map != null) letters.AddOrUpdate(copy, map);
    }

    /// <summary>
    /// What the grid holds if, in each ingredient the letter stands for, every stack is made of
    /// the same material. Null when the grid does not give one material for every kind.
    /// </summary>
    public static Dictionary<string, string>? ReadGrid(GridRecipe recipe, ItemSlot[] slots, int gridWidth, string domain)
    {
        var letters = LettersOf(recipe);
        if (letters.Count == 0 || MaterialsSystem.Instance == null || slots is null
            || recipe.ResolvedIngredients == null) return null;

        var found = new Dictionary<string, string>();
        foreach (var (letter, stack) in CellsOf(recipe, slots, gridWidth))
        {
            // Letters outside the map and empty cells are ignored; only mapped letters decide
            // materials.
            if (!letters.TryGetValue(letter, out var kind) || stack?.Collectible?.Code == null) continue;
            // The stack names no known material of this kind — decline the whole recipe.
            if (!MaterialsSystem.Instance.TryMaterialOfItem(stack.Collectible.Code, kind, domain, out var type))
                return null;
            // Two stacks of one kind with different materials make the grid ambiguous, so nothing
            // is read.
            if (found.TryGetValue(kind, out var previous) && previous != type) return null;
            found[kind] = type;
        }
        // Every mapped kind must appear at least once; a partial grid yields null.
        return letters.Values.All(found.ContainsKey) ? found : null;
    }

    /// <summary>
    /// Every stack that fills a grid ingredient, tagged with the letter it fills. A shaped recipe
    /// is tried at every offset inside the grid, with any blank cell of the recipe required to
    /// be empty; a shapeless one pairs each occupied slot with one ingredient it satisfies.
    /// Empty when nothing fits.
    /// </summary>
    static IEnumerable<(string letter, ItemStack? stack)> CellsOf(GridRecipe recipe, ItemSlot[] slots, int gridWidth)
    {
        var ingredients = recipe.ResolvedIngredients!;
        // Width 0 means "infer": a square grid, e.g. 9 slots gives width 3.
        if (gridWidth <= 0) gridWidth = (int)System.Math.Round(System.Math.Sqrt(slots.Length));

        if (recipe.Shapeless)
        {
            // Give every occupied slot one ingredient it satisfies, each ingredient once.
            var free = new bool[ingredients.Length];
            var result = new List<(string, ItemStack)>();
            foreach (var slot in slots)
            {
                var stack = slot?.Itemstack;
                if (stack == null) continue;
                for (var j = 0; j < ingredients.Length; j++)
                {
                    // Greedy: the first unused ingredient that accepts the stack takes it, so an
                    // earlier match can crowd out a better one.
                    if (free[j] || ingredients[j] == null || !ingredients[j].SatisfiesAsIngredient(stack, false)) continue;
                    free[j] = true;
                    result.Add((ingredients[j].Id, stack));
                    break;
                }
            }
            return result;
        }

        // Leftover slots past the last full row are ignored.
        var rows = slots.Length / gridWidth;
        for (var ox = 0; ox <= gridWidth - recipe.Width; ox++)
            for (var oy = 0; oy <= rows - recipe.Height; oy++)
            {
                var cells = new List<(string, ItemStack)>();
                var fits = true;
                for (var y = 0; fits && y < recipe.Height; y++)
                    for (var x = 0; fits && x < recipe.Width; x++)
                    {
                        var ingredient = ingredients[y * recipe.Width + x];
                        var stack = slots[(oy + y) * gridWidth + ox + x]?.Itemstack;
                        // A blank recipe cell must be an empty slot, otherwise this offset does
                        // not fit.
                        if (ingredient == null) fits = stack == null;
                        else if (stack == null || !ingredient.SatisfiesAsIngredient(stack, false)) fits = false;
                        else cells.Add((ingredient.Id, stack));
                    }
                // The first fitting offset wins, scanning columns outer and rows inner.
                if (fits) return cells;
            }

        return Array.Empty<(string, ItemStack)>();
    }

    /// <summary>Whether the recipe's output carries a materials behavior.</summary>
    public static bool OutputUsesMaterials(GridRecipe? recipe) =>
        recipe?.Output?.ResolvedItemStack?.Collectible is Block block
            ? block.GetBehavior<BlockBehaviorMaterials>() != null
            : recipe?.Output?.ResolvedItemStack?.Collectible?.CollectibleBehaviors?.Any(b => b is CollectibleBehaviorMaterials) == true;

    /// <summary>
    /// The one place a finished grid becomes stored materials. The output is left untouched
    /// when the grid does not give every material.
    /// </summary>
    internal static void WriteOutput(GridRecipe? recipe, ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        if (outputSlot?.Itemstack is not { } stack || LettersOf(recipe).Count == 0 || !OutputUsesMaterials(recipe)) return;
        // Passing 0 makes CellsOf infer a square grid from the slot count.
        var materials = ReadGrid(recipe, inputSlots, 0, stack.Collectible?.Code?.Domain);
        if (materials == null) return;
        // Existing stored kinds are kept and only the grid's kinds overwrite them.
        var kept = BlockBehaviorMaterials.TypesOf(stack.Attributes);
        foreach (var (kind, type) in materials) kept[kind] = type;
        BlockBehaviorMaterials.WriteTypes(stack.Attributes, kept);
    }
}
