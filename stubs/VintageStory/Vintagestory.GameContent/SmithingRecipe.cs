// Stand-in of the game's type Vintagestory.GameContent.SmithingRecipe: a smithing recipe: an output and a voxel pattern.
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

namespace Vintagestory.GameContent
{
    public class SmithingRecipe
    {
        public int RecipeId;
        public AssetLocation Name;
        /// <summary>The workable item the recipe starts from (wildcards allowed).</summary>
        public CraftingRecipeIngredient Ingredient;
        public JsonItemStack Output;
        public bool[,,] Voxels = new bool[16, 6, 16];
    }
}
