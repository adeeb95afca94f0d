// Stand-in of the game's type Vintagestory.GameContent.BlockEntityContainer: a block entity that holds an inventory.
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
    /// <summary>
    /// Keeps an inventory for a block: Initialize names it from its class name and position before
    /// resolving its stacks, breaking the block drops it on the server, and saves keep it under
    /// "inventory".
    /// </summary>
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        protected InWorldContainer container;
        public abstract InventoryBase Inventory { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;
        public abstract string InventoryClassName { get; }
        public virtual string InventoryId => InventoryClassName + "-" + Pos?.X + "/" + Pos?.Y + "/" + Pos?.Z;
        protected BlockEntityContainer() { container = new InWorldContainer(() => Inventory); }
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryId, api);
            Inventory.ResolveBlocksOrItems();
            container.ReloadRoom();
        }
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api?.World?.Side == EnumAppSide.Server) Inventory.DropAll(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            base.OnBlockBroken(byPlayer);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            Inventory.FromTreeAttributes(tree.GetTreeAttribute("inventory") ?? new TreeAttribute());
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var invtree = new TreeAttribute();
            Inventory.ToTreeAttributes(invtree);
            tree["inventory"] = invtree;
        }
    }
}
