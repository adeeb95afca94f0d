// Stand-in of the game's type Vintagestory.GameContent.GrassTick: what a soil block's server tick decided: the grass cover to turn into.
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
    public class GrassTick
    {
        public Block Grass;
        public Block TallGrass;
    }
}
