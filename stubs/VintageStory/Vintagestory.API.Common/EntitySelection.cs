// Stand-in of the game's type Vintagestory.API.Common.EntitySelection: the entity a player aims at.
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
    /// <summary>
    /// Holds the aimed entity, position, face, hit point and box index.
    /// </summary>
    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public int SelectionBoxIndex;
    }
}
