// Stand-in of the game's type Vintagestory.API.Common.BlockSchematic: a stored block structure: its size, block codes by palette id and the blocks as packed positions with palette ids.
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
    public class BlockSchematic
    {
        public int SizeX, SizeY, SizeZ;
        /// <summary>Palette: block id in the schematic → block code.</summary>
        public Dictionary<int, AssetLocation> BlockCodes = new Dictionary<int, AssetLocation>();
        /// <summary>Packed positions: x in bits 0-9, z in bits 10-19, y in bits 20-29.</summary>
        public List<uint> Indices = new List<uint>();
        /// <summary>Palette id of the block at the same index in Indices.</summary>
        public List<int> BlockIds = new List<int>();
    }
}
