// Stand-in of the game's type Vintagestory.API.Common.RecipeBase: the base of the game's recipes.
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
    public abstract class RecipeBase
    {
        public int RecipeId;
        public AssetLocation Name;
        public bool Enabled = true;
        public JsonObject Attributes;
        public CraftingRecipeIngredient Output;

        /// <summary>Puts the recipe's output stack into the output slot.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void GenerateOutputStack(ItemSlot[] inputSlots, ItemSlot outputSlot)
        {
            outputSlot.Itemstack = Output?.ResolvedItemStack?.Clone();
        }
    }
}
