// Stand-in of the game's type Vintagestory.API.Common.BlockEntity: a block's entity: its data, ticks and packets.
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
    /// <summary>
    /// Unlike the game, which builds the behaviours named in the block's definition,
    /// CreateBehaviors in this stub builds none and only stores the block, so Behaviors holds just
    /// what callers add.
    /// </summary>
    public abstract class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();
        protected List<long> TickHandlers = new List<long>();
        protected List<long> CallbackHandlers = new List<long>();
        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            Block ??= api.World.BlockAccessor.GetBlock(Pos);
            foreach (var b in Behaviors) b.Initialize(api, null);
        }
        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
        public virtual void CreateBehaviors(Block block, IWorldAccessor worldForResolve) { Block = block; }
        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id); return id;
        }
        public virtual bool UnregisterGameTickListener(long listenerId) { Api.Event.UnregisterGameTickListener(listenerId); return TickHandlers.Remove(listenerId); }
        public virtual long RegisterDelayedCallback(Action<float> onDelayedCallbackTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterCallback(onDelayedCallbackTick, millisecondInterval);
            CallbackHandlers.Add(id); return id;
        }
        public virtual void UnregisterDelayedCallback(long listenerId) { Api.Event.UnregisterCallback(listenerId); CallbackHandlers.Remove(listenerId); }
        public virtual void OnBlockRemoved() { UnregisterAllListeners(); foreach (var b in Behaviors) b.OnBlockRemoved(); }
        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { foreach (var b in Behaviors) b.OnBlockPlaced(byItemStack); }
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded() { UnregisterAllListeners(); foreach (var b in Behaviors) b.OnBlockUnloaded(); }
        /// <summary>Ends the block entity's tick listeners and delayed callbacks (it is removed or unloaded).</summary>
        void UnregisterAllListeners() { foreach (var id in TickHandlers.ToArray()) UnregisterGameTickListener(id); foreach (var id in CallbackHandlers.ToArray()) UnregisterDelayedCallback(id); }
        public virtual void OnExchanged(Block block) { Block = block; }
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X); tree.SetInt("posy", Pos.Y); tree.SetInt("posz", Pos.Z);
            if (Block != null) tree.SetString("blockCode", Block.Code.ToShortString());
            foreach (var b in Behaviors) b.ToTreeAttributes(tree);
        }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
            foreach (var b in Behaviors) b.FromTreeAttributes(tree, worldAccessForResolve);
        }
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos); if (redrawOnClient) Api?.World.BlockAccessor.MarkBlockDirty(Pos); }
        public virtual void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data) { foreach (var b in Behaviors) b.OnReceivedClientPacket(fromPlayer, packetid, data); }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { foreach (var b in Behaviors) b.OnReceivedServerPacket(packetid, data); }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            bool skip = false;
            foreach (var b in Behaviors) skip |= b.OnTesselation(mesher, tessThreadTesselator);
            return skip;
        }
        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { foreach (var b in Behaviors) b.GetBlockInfo(forPlayer, dsc); }
        public virtual void OnLoadCollectibleMappings(IWorldAccessor worldForNewMappings, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, int schematicSeed, bool resolveImports) { }
        public virtual void OnStoreCollectibleMappings(Dictionary<int, AssetLocation> blockIdMapping, Dictionary<int, AssetLocation> itemIdMapping) { }
        public virtual void OnPlacementBySchematic(ICoreServerAPI api, IBlockAccessor blockAccessor, BlockPos pos, Dictionary<int, Dictionary<int, int>> replaceBlocks, int centerrockblockid, Block layerBlock, bool resolveImports) { Pos = pos.Copy(); }
    }
}
