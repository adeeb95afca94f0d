// Stand-in of the game's type Vintagestory.API.Common.BlockLayersAccess: which layer of a position a block lookup reads.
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
    public static class BlockLayersAccess
    {
        public const int Default = 0;
        public const int Solid = 1;
        public const int SolidBlocks = 1;
        public const int Fluid = 2;
        public const int FluidOrSolid = 3;
        public const int MostSolid = 4;
    }
}
