// Stand-in of the game's type Vintagestory.GameContent.ItemWorkItem: a metal work item on an anvil.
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
    public class ItemWorkItem : Item, IAnvilWorkable
    {
        public bool isBlisterSteel;
        public static MeshData GenMesh(ICoreClientAPI capi, ItemStack workitemStack, byte[,,] voxels) => new MeshData();
        public int GetRequiredAnvilTier(ItemStack stack) => Attributes?["requiresAnvilTier"].AsInt(0) ?? 0;
        public List<SmithingRecipe> GetMatchingRecipes(ItemStack stack) => api?.GetSmithingRecipes().ToList() ?? new List<SmithingRecipe>();
        public ItemStack TryPlaceOn(ItemStack stack, BlockEntityAnvil beAnvil) => beAnvil.WorkItemStack == null ? stack.Clone() : null;
        /// <summary>A work item is worked from ingots: one of it counts an ingot's voxels.</summary>
        public int VoxelCountForHandbook(ItemStack stack) => ItemIngot.SizeX * ItemIngot.SizeY * ItemIngot.SizeZ;
    }
}
