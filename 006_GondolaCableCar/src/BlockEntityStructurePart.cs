/*
 * Stores one structure block's master position and an optional control material, and saves both in
 * the block's attributes. Lever blocks tessellate through ConstructionControlMaterial using that
 * material, and the client requests a redraw whenever the material is set or changes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar
{
    public sealed class BlockEntityStructurePart : BlockEntity
    {
        BlockPos masterPosition = new(0);
        /// <summary>
        /// An empty string means no material.
        /// </summary>
        string controlMaterial = "";
        bool constructionLoadedFromTree;
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            ConstructionConversionIntent.Loaded(this, constructionLoadedFromTree);
            // On the client a stored material triggers a redraw so the lever mesh is built with
            // it.
            if (api.Side == EnumAppSide.Client && !string.IsNullOrEmpty(controlMaterial))
                MarkDirty(true);
        }
        internal BlockPos MasterPosition => masterPosition;

        internal void Configure(BlockPos master, string material = null)
        {
            // A null material keeps the current one if the master is unchanged but resets it to
            // empty if the master differs; for example, Configure(newMaster) with no material
            // clears the old material.
            if (material is not null || !masterPosition.Equals(master)) controlMaterial = material ?? "";
            masterPosition = master.Copy();
            MarkDirty(true);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("masterX", masterPosition.X);
            tree.SetInt("masterY", masterPosition.Y);
            tree.SetInt("masterZ", masterPosition.Z);
            tree.SetInt("masterDimension", masterPosition.dimension);
            tree.SetString("gondolaControlMaterial", controlMaterial);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            constructionLoadedFromTree = true;
            string oldMaterial = controlMaterial;
            controlMaterial = tree.GetString("gondolaControlMaterial", "");
            masterPosition = new(tree.GetInt("masterX"), tree.GetInt("masterY"),
                tree.GetInt("masterZ"), tree.GetInt("masterDimension"));
            // Redraws only on the client and only when loading actually changed the material.
            if (oldMaterial != controlMaterial && Api?.Side == EnumAppSide.Client) MarkDirty(true);
        }

        /// <summary>
        /// The default mesh is used unless the block is a control lever and Tessellate reports that
        /// it produced the mesh.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
            => Block is BlockStationControlLever
                && ConstructionControlMaterial.Tessellate(Api, Block, controlMaterial, mesher, tesselator);
    }
}
