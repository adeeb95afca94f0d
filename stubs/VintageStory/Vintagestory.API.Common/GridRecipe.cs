// Stand-in of the game's type Vintagestory.API.Common.GridRecipe: a crafting grid recipe: pattern, ingredients and matching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common
{
    public class GridRecipe : RecipeBase
    {
        public string IngredientPattern;
        public Dictionary<string, CraftingRecipeIngredient> Ingredients = new Dictionary<string, CraftingRecipeIngredient>();
        public int Width = 3;
        public int Height = 3;
        public bool Shapeless;
        public string RequiresTrait;
        public string CopyAttributesFrom;
        public GridRecipeIngredient[] resolvedIngredients;
        public GridRecipeIngredient[] ResolvedIngredients { get => resolvedIngredients; set => resolvedIngredients = value; }

        /// <summary>Fills ResolvedIngredients from the pattern (rows split by ',' or tab; '_' or ' ' is an empty cell).</summary>
        public bool ResolveIngredients(IWorldAccessor world)
        {
            string pattern = (IngredientPattern ?? "").Replace(",", "").Replace("\t", "");
            resolvedIngredients = new GridRecipeIngredient[Width * Height];
            for (int i = 0; i < pattern.Length && i < resolvedIngredients.Length; i++)
            {
                string letter = pattern[i].ToString();
                if (!Ingredients.TryGetValue(letter, out var ing)) continue;
                var gi = ing.CloneTo<GridRecipeIngredient>();
                gi.PatternCode = letter;
                gi.Id = letter;
                gi.Resolve(world, "grid recipe " + Name);
                resolvedIngredients[i] = gi;
            }
            Output?.Resolve(world, "grid recipe " + Name);
            // This stub always returns true, while the game logs an error and returns false when
            // the pattern length differs from Width times Height or a pattern letter has no
            // ingredient.
            return true;
        }

        /// <summary>True when the grid holds exactly this recipe (shaped: at some offset; shapeless: in any order).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Matches(IPlayer forPlayer, IWorldAccessor world, ItemSlot[] ingredients, int gridWidth)
        {
            if (resolvedIngredients == null || ingredients == null || gridWidth <= 0) return false;
            int gridHeight = ingredients.Length / gridWidth;
            if (Shapeless)
            {
                var wanted = resolvedIngredients.Where(r => r != null).ToList();
                foreach (var slot in ingredients)
                {
                    if (slot == null || slot.Empty) continue;
                    int i = wanted.FindIndex(w => w.SatisfiesAsIngredient(slot.Itemstack));
                    if (i < 0) return false;
                    wanted.RemoveAt(i);
                }
                return wanted.Count == 0;
            }
            for (int dx = 0; dx <= gridWidth - Width; dx++)
                for (int dy = 0; dy <= gridHeight - Height; dy++)
                    if (MatchesAt(ingredients, gridWidth, gridHeight, dx, dy)) return true;
            return false;
        }

        private bool MatchesAt(ItemSlot[] slots, int gridWidth, int gridHeight, int dx, int dy)
        {
            for (int x = 0; x < gridWidth; x++)
                for (int y = 0; y < gridHeight; y++)
                {
                    ItemStack stack = slots[y * gridWidth + x]?.Itemstack;
                    int rx = x - dx, ry = y - dy;
                    GridRecipeIngredient want = rx >= 0 && ry >= 0 && rx < Width && ry < Height ? resolvedIngredients[ry * Width + rx] : null;
                    if (want == null) { if (stack != null) return false; }
                    else if (stack == null || !want.SatisfiesAsIngredient(stack)) return false;
                }
            return true;
        }

        /// <summary>
        /// The clone leaves RequiresTrait unset, while the game's Clone copies it.
        /// </summary>
        public GridRecipe Clone() => new GridRecipe
        {
            RecipeId = RecipeId, Name = Name?.Clone(), Enabled = Enabled, Attributes = Attributes?.Clone(), Output = Output?.Clone(),
            IngredientPattern = IngredientPattern, Width = Width, Height = Height, Shapeless = Shapeless, CopyAttributesFrom = CopyAttributesFrom,
            Ingredients = Ingredients.ToDictionary(kv => kv.Key, kv => kv.Value?.Clone()),
            resolvedIngredients = resolvedIngredients?.Select(r => r?.CloneTo<GridRecipeIngredient>()).ToArray()
        };
    }
}
