// Stand-in of the game's type Vintagestory.GameContent.BlockEntityAnvil: the anvil block entity: a work item, its voxels and the selected recipe.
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
    public class BlockEntityAnvil : BlockEntity
    {
        public ItemStack WorkItemStack;
        /// <summary>The stack placed on the anvil, given back when the work is cancelled.</summary>
        ItemStack returnOnCancelStack;
        public int SelectedRecipeId = -1;
        public SmithingRecipe SelectedRecipe => null;
        public byte[,,] Voxels = new byte[16, 6, 16];
        public bool[,,] recipeVoxels => SelectedRecipe?.Voxels;
        public int OwnMetalTier => 0;
        public bool CanWorkCurrent => WorkItemStack != null && SelectedRecipe != null;
        public void OnHit(Vec3i voxelPos) { }
        public void OnUpset(Vec3i voxelPos, BlockFacing towardsFace) { }
        public void OnSplit(Vec3i voxelPos) { }
        public void CheckIfFinished(IPlayer byPlayer) { }
        public void ditchWorkItemStack(IPlayer byPlayer = null) { WorkItemStack = null; SelectedRecipeId = -1; }
    }
}
