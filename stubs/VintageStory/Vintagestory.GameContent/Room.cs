// Stand-in of the game's type Vintagestory.GameContent.Room: a room found around a position (exits count openings to the outside).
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
    public class Room
    {
        public int ExitCount;
        public bool IsSmallRoom;
        public int SkylightCount;
        public int NonSkylightCount;
        public int CoolingWallCount;
        public int NonCoolingWallCount;
        public Cuboidi Location;
    }
}
