// Stand-in of the game's type Vintagestory.GameContent.GuiDialogBlockEntityRecipeSelector: the recipe selector dialog: pick one of the offered stacks.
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
    public class GuiDialogBlockEntityRecipeSelector : GuiDialogGeneric
    {
        protected ItemStack[] recipeOutputs;
        protected Action<int> onSelectedRecipe;
        protected Action onCancelSelect;
        protected BlockPos blockPos;
        /// <summary>
        /// Unlike the game's dialog, which lays out the offered stacks as a grid to pick from, this
        /// stub composes no window.
        /// </summary>
        public GuiDialogBlockEntityRecipeSelector(string DialogTitle, ItemStack[] recipeOutputs, Action<int> onSelectedRecipe, Action onCancelSelect, BlockPos blockEntityPos, ICoreClientAPI capi) : base(DialogTitle, capi)
        {
            this.recipeOutputs = recipeOutputs; this.onSelectedRecipe = onSelectedRecipe; this.onCancelSelect = onCancelSelect; blockPos = blockEntityPos;
        }
        public void SetIngredientCounts(int index, ItemStack[] ingredients) { }
        public void Select(int index) { onSelectedRecipe?.Invoke(index); TryClose(); }
    }
}
