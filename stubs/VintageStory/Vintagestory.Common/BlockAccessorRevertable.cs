// Stand-in of the game's type Vintagestory.Common.BlockAccessorRevertable: stages block writes over the world's accessor, commits them, and keeps each commit (or multi-edit) as a history state to undo and redo.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class BlockAccessorRevertable : IBlockAccessorRevertable
    {
        readonly IBlockAccessor world;
        /// <summary>History, newest first; each state is the changes of one commit or multi-edit.</summary>
        readonly List<List<BlockUpdate>> history = new List<List<BlockUpdate>>();
        List<BlockUpdate> multiEdit;

        public BlockAccessorRevertable(IBlockAccessor world) { this.world = world; }

        public Dictionary<BlockPos, BlockUpdate> StagedBlocks { get; } = new Dictionary<BlockPos, BlockUpdate>();
        public bool ReadFromStagedByDefault { get; set; }
        public int QuantityHistoryStates { get; set; } = 25;
        public int AvailableHistoryStates => history.Count;
        public int CurrentHistoryState { get; private set; }

        public int MapSizeX => world.MapSizeX;
        public int MapSizeY => world.MapSizeY;
        public int MapSizeZ => world.MapSizeZ;

        public Block GetBlock(BlockPos pos)
            => ReadFromStagedByDefault && StagedBlocks.TryGetValue(pos, out var u) ? world.GetBlock(u.NewSolidBlockId) : world.GetBlock(pos);
        public Block GetBlock(int blockId) => world.GetBlock(blockId);
        public Block GetBlock(AssetLocation code) => world.GetBlock(code);
        public int GetTerrainMapheightAt(BlockPos pos) => world.GetTerrainMapheightAt(pos);

        public void SetBlock(int blockId, BlockPos pos) { var p = pos.Copy(); StagedBlocks[p] = new BlockUpdate { Pos = p, NewSolidBlockId = blockId }; }
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack) => SetBlock(blockId, pos);
        public void ExchangeBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos);
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => world.BreakBlock(pos, byPlayer, dropQuantityMultiplier);
        public BlockEntity GetBlockEntity(BlockPos pos) => world.GetBlockEntity(pos);
        public void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null) => world.SpawnBlockEntity(classname, position, byItemStack);
        public void RemoveBlockEntity(BlockPos position) => world.RemoveBlockEntity(position);
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null) => world.MarkBlockDirty(pos, skipPlayer);
        public void MarkBlockEntityDirty(BlockPos pos) => world.MarkBlockEntityDirty(pos);
        public void TriggerNeighbourBlockUpdate(BlockPos pos) => world.TriggerNeighbourBlockUpdate(pos);

        /// <summary>
        /// Only block ids are staged and recorded. Unlike the game's accessor, a history state
        /// holds no block entity data, so undo and redo restore blocks without their block entity
        /// contents.
        /// </summary>
        public List<BlockUpdate> Commit()
        {
            var done = new List<BlockUpdate>();
            foreach (var u in StagedBlocks.Values)
            {
                int old = world.GetBlock(u.Pos).BlockId;
                if (old == u.NewSolidBlockId) continue;
                world.SetBlock(u.NewSolidBlockId, u.Pos);
                done.Add(new BlockUpdate { Pos = u.Pos, OldBlockId = old, NewSolidBlockId = u.NewSolidBlockId });
            }
            StagedBlocks.Clear();
            if (done.Count == 0) return done;
            if (multiEdit != null) { multiEdit.AddRange(done); return done; }
            Record(done);
            return done;
        }

        void Record(List<BlockUpdate> changes)
        {
            // A new state drops the undone ones: they can no longer be redone.
            history.RemoveRange(0, CurrentHistoryState);
            CurrentHistoryState = 0;
            history.Insert(0, changes);
            while (history.Count > QuantityHistoryStates) history.RemoveAt(history.Count - 1);
        }

        public void BeginMultiEdit() { multiEdit ??= new List<BlockUpdate>(); }
        public void EndMultiEdit()
        {
            var changes = multiEdit; multiEdit = null;
            if (changes != null && changes.Count > 0) Record(changes);
        }

        public void ChangeHistoryState(int quantity)
        {
            for (; quantity > 0 && CurrentHistoryState < history.Count; quantity--)
            {
                var state = history[CurrentHistoryState++];
                for (int i = state.Count - 1; i >= 0; i--) world.SetBlock(state[i].OldBlockId, state[i].Pos);
            }
            for (; quantity < 0 && CurrentHistoryState > 0; quantity++)
                foreach (var u in history[--CurrentHistoryState]) world.SetBlock(u.NewSolidBlockId, u.Pos);
        }
    }
}
