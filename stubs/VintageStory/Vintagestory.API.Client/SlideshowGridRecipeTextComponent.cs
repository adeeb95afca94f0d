// Stand-in of the game's type Vintagestory.API.Client.SlideshowGridRecipeTextComponent: the handbook component that cycles through grid recipes.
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

namespace Vintagestory.API.Client
{
    public class SlideshowGridRecipeTextComponent
    {
        public GridRecipeAndUnnamedIngredients[] GridRecipesAndUnnamedIngredients;
        protected ICoreClientAPI capi;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public SlideshowGridRecipeTextComponent(ICoreClientAPI api, GridRecipe[] gridRecipes, double size, EnumFloat floatType, Action<ItemStack> onStackClicked = null, ItemStack[] allStacks = null)
        {
            capi = api;
            // Only the recipes are kept: unnamed ingredients stay empty, and the size, float type,
            // click callback and stacks are ignored, unlike the game's component.
            GridRecipesAndUnnamedIngredients = (gridRecipes ?? Array.Empty<GridRecipe>())
                .Select(r => new GridRecipeAndUnnamedIngredients { Recipe = r, unnamedIngredients = new Dictionary<int, ItemStack[]>() }).ToArray();
        }
    }
}
