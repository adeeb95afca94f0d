// Stand-in of the game's type Vintagestory.API.Common.BlockSelection: the block a player aims at.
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
    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face = BlockFacing.UP;
        public Vec3d HitPosition = new Vec3d(0.5, 0.5, 0.5);
        public int SelectionBoxIndex;
        public string SelectionBoxId;
        public bool DidOffset;
        public Block Block;
        public BlockSelection() { }
        public BlockSelection(BlockPos pos, BlockFacing face, Block block) { Position = pos; Face = face; Block = block; }
        public BlockSelection Clone() => new BlockSelection { Position = Position?.Copy(), Face = Face, HitPosition = HitPosition?.Clone(), SelectionBoxIndex = SelectionBoxIndex, SelectionBoxId = SelectionBoxId, DidOffset = DidOffset, Block = Block };
        public Vec3d FullPosition => new Vec3d(Position.X + HitPosition.X, Position.Y + HitPosition.Y, Position.Z + HitPosition.Z);
    }
}
