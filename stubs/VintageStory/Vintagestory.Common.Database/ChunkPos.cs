// Stand-in of the game's type Vintagestory.Common.Database.ChunkPos: a chunk position with dimension.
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

namespace Vintagestory.Common.Database
{
    public struct ChunkPos
    {
        public int X;
        public int Y;
        public int Z;
        public int Dimension;
    }
}
