// Stand-in of the game's type Vintagestory.API.Common.BlockDamage: damage being done to a block.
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

namespace Vintagestory.API.Common
{
    public class BlockDamage
    {
        public BlockPos Position;
        public BlockFacing Facing;
        public Block Block;
        public float RemainingResistance;
        public IPlayer ByPlayer;
    }
}
