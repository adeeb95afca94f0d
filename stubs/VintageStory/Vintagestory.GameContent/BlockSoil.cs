// Stand-in of the game's type Vintagestory.GameContent.BlockSoil: a soil block; its server tick sets the grass cover chosen off-thread.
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
    public class BlockSoil : Block
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnServerGameTick(IWorldAccessor world, BlockPos pos, object extra = null)
        {
            GrassTick tick = (GrassTick)extra;
            world.BlockAccessor.SetBlock(tick.Grass.BlockId, pos);
            if (tick.TallGrass != null && world.BlockAccessor.GetBlock(pos.UpCopy()).BlockId == 0)
                world.BlockAccessor.SetBlock(tick.TallGrass.BlockId, pos.UpCopy());
        }
    }
}
