// Stand-in of the game's type Vintagestory.API.Common.BlockEntityBehavior: a behaviour attached to a block entity.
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

namespace Vintagestory.API.Common
{
    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;
        public ICoreAPI Api;
        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;
        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; this.properties = properties ?? this.properties; }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => false;
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { }
    }
}
