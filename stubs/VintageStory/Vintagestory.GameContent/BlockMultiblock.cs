// Stand-in of the game's type Vintagestory.GameContent.BlockMultiblock: a filler part of a multiblock, pointing back at its core block.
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
    public class BlockMultiblock : Block
    {
        /// <summary>Offset from this part to the core block.</summary>
        public Vec3i OffsetInv = new Vec3i(0, 0, 0);
    }
}
