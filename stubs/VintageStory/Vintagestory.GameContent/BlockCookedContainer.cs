// Stand-in of the game's type Vintagestory.GameContent.BlockCookedContainer: the pot holding a cooked meal; its contents live in the stack's attributes.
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
    public class BlockCookedContainer : BlockCookingContainer
    {
        public CookingRecipe GetCookingRecipe(IWorldAccessor world, ItemStack containerStack)
        {
            string code = containerStack?.Attributes?.GetString("recipeCode");
            return code == null ? null : new CookingRecipe { Code = code };
        }
        /// <summary>The meal's stacks stored under "contents" in the pot stack.</summary>
        public ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack containerStack)
        {
            var tree = containerStack?.Attributes?.GetTreeAttribute("contents");
            if (tree == null) return Array.Empty<ItemStack>();
            var stacks = new List<ItemStack>();
            for (int i = 0; i < 16; i++) { var s = tree.GetItemstack(i.ToString()); if (s != null) { s.ResolveBlockOrItem(world); stacks.Add(s); } }
            return stacks.ToArray();
        }
    }
}
