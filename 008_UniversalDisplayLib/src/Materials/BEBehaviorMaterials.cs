using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace UniversalDisplayLib.Materials
{
    /// <summary>The picked materials of a placed block, and the part that bakes them into its mesh once it has them.</summary>
    public sealed class BEBehaviorMaterials : BlockEntityBehavior
    {
        /// <summary>The sorted "slot=type" string of the types.</summary>
        public string Key => BlockBehaviorMaterials.KeyOf(Types);
        /// <summary>
        /// Slot to type id; never null, empty for a block placed without types.
        /// </summary>
        public Dictionary<string, string> Types { get; private set; } = new();

        public BEBehaviorMaterials(BlockEntity blockentity) : base(blockentity) { }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            // A placement without a stack keeps the current types.
            if (byItemStack != null) Types = BlockBehaviorMaterials.TypesOf(byItemStack.Attributes);
        }

        /// <summary>Writes the types onto a stack.</summary>
        public void CopyTo(ItemStack stack) { if (stack != null && Types.Count > 0) BlockBehaviorMaterials.WriteTypes(stack.Attributes, Types); }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            BlockBehaviorMaterials.WriteTypes(tree, Types);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Captured before reading so a redraw is only requested when the selection actually
            // changed.
            string previous = Key;
            Types = BlockBehaviorMaterials.TypesOf(tree);

            // Redraw when the types changed and this block draws them itself.
            if (Key != previous && Api is ICoreClientAPI && Blockentity.Pos != null && Blockentity.Block?.GetBehavior<BlockBehaviorMaterials>()?.DrawPlaced == true)
                Api.World.BlockAccessor.MarkBlockDirty(Blockentity.Pos);
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // With no types, or on the server, the block draws as usual.
            if (Types.Count == 0 || Api is not ICoreClientAPI capi) return base.OnTesselation(mesher, tessThreadTesselator);
            var behavior = Blockentity.Block?.GetBehavior<BlockBehaviorMaterials>();
            if (behavior?.DrawPlaced != true) return base.OnTesselation(mesher, tessThreadTesselator);

            var mesh = behavior.PlacedMesh(capi, tessThreadTesselator, Types, Blockentity.Pos);
            // A null mesh, such as when the shape failed to load, falls back to the default
            // drawing.
            if (mesh == null) return base.OnTesselation(mesher, tessThreadTesselator);
            mesher.AddMeshData(mesh);
            // True keeps the default block mesh from also being added.
            return true;
        }

        /// <summary>The line the state layout shows: the types this block uses.</summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            var line = Blockentity.Block?.GetBehavior<BlockBehaviorMaterials>()?.DescribeLine(Types);
            if (line != null) dsc.AppendLine(line);
        }
    }
}
