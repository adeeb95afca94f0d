// Stand-in of the game's type Vintagestory.API.Server.IServerWorldAccessor: the server's world.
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

namespace Vintagestory.API.Server
{
    public interface IServerWorldAccessor : IWorldAccessor
    {
        Dictionary<string, string> RemappedEntities => new Dictionary<string, string>();
        /// <summary>
        /// Highlights, entity chunk updates and explosions do nothing here; the game shows the
        /// highlights, moves the entity and explodes.
        /// </summary>
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1f) { }
        void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary) { }
        /// <summary>The world's seed, from its save game.</summary>
        int Seed => (this as Vintagestory.Server.ServerMain)?.SaveGameNative?.Seed ?? 0;
        void UpdateEntityChunk(Entity entity, long newChunkIndex3d) { }
        void CreateExplosion(BlockPos pos, EnumBlastType blastType, double destructionRadius, double injureRadius, float blockDropChanceMultiplier = 1, string ignitedByPlayerUid = null) { }
    }
}
