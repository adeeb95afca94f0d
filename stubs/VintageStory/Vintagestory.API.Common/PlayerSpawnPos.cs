// Stand-in of the game's type Vintagestory.API.Common.PlayerSpawnPos: a player's own spawn point (block position, look angles, uses left).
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
    public class PlayerSpawnPos
    {
        public int x, y, z;
        public float? yaw, pitch, roll;
        public int RemainingUses;

        public PlayerSpawnPos() { }
        public PlayerSpawnPos(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }
}
