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
        ItemStack workItemStack;
        public ItemStack WorkItemStack { get => workItemStack; set => workItemStack = value; }
        /// <summary>The stack placed on the anvil, given back when the work is cancelled.</summary>
        ItemStack returnOnCancelStack;
        /// <summary>Quarter turns of the work item.</summary>
        int rotation;
        public int SelectedRecipeId = -1;
        public SmithingRecipe SelectedRecipe => SelectedRecipeId < 0 ? null : Api?.GetSmithingRecipes().Find(r => r.RecipeId == SelectedRecipeId);
        public byte[,,] Voxels = new byte[16, 6, 16];
        public bool[,,] recipeVoxels => SelectedRecipe?.Voxels;
        /// <summary>The tier of the anvil's own metal (its block's "metal" variant) in the game's metal list, worldproperties/block/metal.json.</summary>
        public int OwnMetalTier
        {
            get
            {
                string metal = Block?.Variant["metal"];
                var metals = metal == null ? null : Api?.Assets.TryGet("game:worldproperties/block/metal.json")?.ToObject<Newtonsoft.Json.Linq.JObject>();
                return (int?)(metals?["variants"] as Newtonsoft.Json.Linq.JArray)?.FirstOrDefault(v => (string)v["code"] == metal)?["tier"] ?? 0;
            }
        }
        public bool CanWorkCurrent => WorkItemStack != null && SelectedRecipe != null;
        /// <summary>A hit on metal the recipe has no place for knocks it off.</summary>
        public void OnHit(Vec3i voxelPos)
        {
            bool[,,] recipe = recipeVoxels;
            if (recipe != null && Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z] != 0 && !recipe[voxelPos.X, voxelPos.Y, voxelPos.Z]) Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z] = 0;
        }
        /// <summary>An upset pushes the struck voxel one step towards the given face, if that cell lies on the work area and is free.</summary>
        public void OnUpset(Vec3i voxelPos, BlockFacing towardsFace)
        {
            int x = voxelPos.X + towardsFace.Normali.X, y = voxelPos.Y + towardsFace.Normali.Y, z = voxelPos.Z + towardsFace.Normali.Z;
            if (Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z] == 0 || (uint)x >= 16 || (uint)y >= 6 || (uint)z >= 16 || Voxels[x, y, z] != 0) return;
            Voxels[x, y, z] = Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z];
            Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z] = 0;
        }
        /// <summary>A split cuts the struck voxel off the work item.</summary>
        public void OnSplit(Vec3i voxelPos) => Voxels[voxelPos.X, voxelPos.Y, voxelPos.Z] = 0;
        /// <summary>Once the metal stands exactly where the recipe's voxels are, the recipe's output drops at the anvil (or goes to the player) and the work space is cleared.</summary>
        public void CheckIfFinished(IPlayer byPlayer)
        {
            SmithingRecipe recipe = SelectedRecipe;
            if (WorkItemStack == null || recipe?.Output?.ResolvedItemstack == null) return;
            for (int x = 0; x < 16; x++) for (int y = 0; y < 6; y++) for (int z = 0; z < 16; z++)
                if ((Voxels[x, y, z] != 0) != recipe.Voxels[x, y, z]) return;
            ItemStack output = recipe.Output.ResolvedItemstack.Clone();
            if (byPlayer?.InventoryManager?.TryGiveItemstack(output) != true) Api.World.SpawnItemEntity(output, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            clearWorkSpace();
            MarkDirty();
        }
        public void ditchWorkItemStack(IPlayer byPlayer = null) { WorkItemStack = null; SelectedRecipeId = -1; }
        void clearWorkSpace() { workItemStack = null; returnOnCancelStack = null; SelectedRecipeId = -1; rotation = 0; Voxels = new byte[16, 6, 16]; }
        void RegenMeshAndSelectionBoxes() { }
        bool RotateWorkItem(bool ccw)
        {
            if (workItemStack == null) return false;
            var rotated = new byte[16, 6, 16];
            for (int x = 0; x < 16; x++) for (int y = 0; y < 6; y++) for (int z = 0; z < 16; z++)
                if (ccw) rotated[z, y, 15 - x] = Voxels[x, y, z]; else rotated[15 - z, y, x] = Voxels[x, y, z];
            Voxels = rotated;
            rotation = (rotation + (ccw ? 270 : 90)) % 360;
            return true;
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (workItemStack != null) tree.SetItemstack("workItemStack", workItemStack); else tree.RemoveAttribute("workItemStack");
            tree.SetInt("selectedRecipeId", SelectedRecipeId);
            tree.SetInt("rotation", rotation);
            var bytes = new byte[16 * 6 * 16];
            Buffer.BlockCopy(Voxels, 0, bytes, 0, bytes.Length);
            tree.SetBytes("voxels", bytes);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            workItemStack = tree.GetItemstack("workItemStack");
            workItemStack?.ResolveBlockOrItem(worldAccessForResolve);
            SelectedRecipeId = tree.GetInt("selectedRecipeId", -1);
            rotation = tree.GetInt("rotation");
            byte[] bytes = tree.GetBytes("voxels");
            Voxels = new byte[16, 6, 16];
            if (bytes?.Length == 16 * 6 * 16) Buffer.BlockCopy(bytes, 0, Voxels, 0, bytes.Length);
        }
    }
}
