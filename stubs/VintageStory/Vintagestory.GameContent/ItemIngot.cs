// Stand-in of the game's type Vintagestory.GameContent.ItemIngot: a metal ingot, workable on an anvil once hot.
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
    public class ItemIngot : Item, IAnvilWorkable
    {
        /// <summary>The ingot's voxels on the anvil: 7 long (x), 2 high (y), 3 wide (z), from the work area's corner.</summary>
        public const int SizeX = 7, SizeY = 2, SizeZ = 3;
        public int GetRequiredAnvilTier(ItemStack stack) => Attributes?["requiresAnvilTier"].AsInt(0) ?? 0;
        public List<SmithingRecipe> GetMatchingRecipes(ItemStack stack) =>
            api?.GetSmithingRecipes().Where(r => r.Ingredient?.SatisfiesAsIngredient(stack, false) == true).ToList() ?? new List<SmithingRecipe>();
        /// <summary>Hot enough (the "workableTemperature" attribute) and on an empty anvil: the anvil's voxels take the ingot's shape.</summary>
        public ItemStack TryPlaceOn(ItemStack stack, BlockEntityAnvil beAnvil)
        {
            if (beAnvil.WorkItemStack != null || GetTemperature(api?.World, stack) < (Attributes?["workableTemperature"].AsFloat(0) ?? 0)) return null;
            beAnvil.Voxels = new byte[16, 6, 16];
            for (int x = 0; x < SizeX; x++) for (int y = 0; y < SizeY; y++) for (int z = 0; z < SizeZ; z++) beAnvil.Voxels[x, y, z] = 1;
            return stack.Clone();
        }
        public int VoxelCountForHandbook(ItemStack stack) => SizeX * SizeY * SizeZ;
    }
}
