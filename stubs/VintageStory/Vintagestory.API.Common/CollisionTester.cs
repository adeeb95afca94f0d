// Stand-in of the game's type Vintagestory.API.Common.CollisionTester: the terrain collision tester.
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
    public class CollisionTester
    {
        /// <summary>Moves the position by the entity's motion; the stand-in world has no terrain boxes, so nothing blocks it.</summary>
        public void ApplyTerrainCollision(Entity entity, EntityPos entityPos, float dtFactor, ref Vec3d newPosition, float stepHeight = 1, float yExtra = 1)
        {
            newPosition.Set(entityPos.X + entityPos.Motion.X * dtFactor, entityPos.Y + entityPos.Motion.Y * dtFactor, entityPos.Z + entityPos.Motion.Z * dtFactor);
        }
        /// <summary>Whether the box (relative to pos) overlaps a solid block; the stand-in world has no collision boxes, so never.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsColliding(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
        {
            return false;
        }
    }
}
