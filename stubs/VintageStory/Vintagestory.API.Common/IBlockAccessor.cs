// Stand-in of the game's type Vintagestory.API.Common.IBlockAccessor: reads and writes the blocks of a world.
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
    public interface IBlockAccessor
    {
        /// <summary>Whether the block at the position is solid on that side.</summary>
        bool IsSideSolid(int x, int y, int z, BlockFacing facing) => GetBlock(new BlockPos(x, y, z))?.SideSolid[facing.Index] ?? false;
        /// <summary>
        /// Wind here is always zero, while the game returns the wind at that place.
        /// </summary>
        Vec3d GetWindSpeedAt(Vec3d pos) => new Vec3d();
        Vec3d GetWindSpeedAt(BlockPos pos) => new Vec3d();
        /// <summary>
        /// The same climate, with only Temperature set to 20, comes back whatever the position,
        /// mode or day, while the game computes the climate there.
        /// </summary>
        ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) => new ClimateCondition { Temperature = 20 };
        Vec4f GetLightRGBs(int posX, int posY, int posZ) => new Vec4f(1, 1, 1, 1);
        /// <summary>
        /// This is always 0 here, so GetRainMapHeightAt is too, while the game gives the terrain
        /// height of that column.
        /// </summary>
        int GetTerrainMapheightAt(BlockPos pos) => 0;
        int MapSizeX { get; }
        int MapSizeY { get; }
        int MapSizeZ { get; }
        int ChunkSize => 32;
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
        Block GetBlock(int x, int y, int z) => GetBlock(new BlockPos(x, y, z));
        Block GetBlock(int x, int y, int z, int layer) => GetBlock(new BlockPos(x, y, z));
        Block GetBlock(int blockId);
        Block GetBlock(AssetLocation code);
        Block GetMostSolidBlock(BlockPos pos) => GetBlock(pos);
        int GetBlockId(BlockPos pos) => GetBlock(pos).BlockId;
        void SetBlock(int blockId, BlockPos pos);
        void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack);
        /// <summary>Sets the block in one layer; the stand-in world keeps one layer, so this is SetBlock.</summary>
        void SetBlock(int blockId, BlockPos pos, int layer) => SetBlock(blockId, pos);
        /// <summary>Height of the topmost block in the column.</summary>
        int GetRainMapHeightAt(int posX, int posZ) => GetTerrainMapheightAt(new BlockPos(posX, 0, posZ));
        void ExchangeBlock(int blockId, BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1);
        BlockEntity GetBlockEntity(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos) => new Vintagestory.Common.WorldChunk(this);
        IMapChunk GetMapChunkAtBlockPos(BlockPos pos) => null;
        IMapChunk GetMapChunk(int chunkX, int chunkZ) => null;
        IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ) => null;
        void MarkAbsorptionChanged(int oldAbsorption, int newAbsorption, BlockPos pos) { }
        T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => GetBlockEntity(pos) as T;
        void SpawnBlockEntity(string classname, BlockPos position, ItemStack byItemStack = null);
        void RemoveBlockEntity(BlockPos position);
        void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null);
        void MarkBlockEntityDirty(BlockPos pos);
        void MarkBlockModified(BlockPos pos) { }
        /// <summary>The chunk holding the position: the stand-in world keeps every chunk loaded.</summary>
        void RemoveBlockLight(byte[] oldLightHsv, BlockPos pos) { }
        void TriggerNeighbourBlockUpdate(BlockPos pos);
        bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;
        void WalkBlocks(BlockPos minPos, BlockPos maxPos, Action<Block, int, int, int> onBlock, bool centerOrder = false)
        {
            for (int x = minPos.X; x <= maxPos.X; x++) for (int y = minPos.Y; y <= maxPos.Y; y++) for (int z = minPos.Z; z <= maxPos.Z; z++)
                onBlock(GetBlock(new BlockPos(x, y, z)), x, y, z);
        }
    }
}
