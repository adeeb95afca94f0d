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
    /// <summary>
    /// Moves entities with no terrain in the way, yet tests overlap against real block collision
    /// boxes; ApplyTerrainCollision ignores its entity, stepHeight and yExtra arguments, while the
    /// game uses the entity's box and step height to clip motion and step up blocks.
    /// </summary>
    public class CollisionTester
    {
        /// <summary>Moves the position by the entity's motion; the stand-in world has no terrain boxes, so nothing blocks it.</summary>
        public void ApplyTerrainCollision(Entity entity, EntityPos entityPos, float dtFactor, ref Vec3d newPosition, float stepHeight = 1, float yExtra = 1)
        {
            newPosition.Set(entityPos.X + entityPos.Motion.X * dtFactor, entityPos.Y + entityPos.Motion.Y * dtFactor, entityPos.Z + entityPos.Motion.Z * dtFactor);
        }
        /// <summary>True if the box placed at pos overlaps a block with collision boxes.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsColliding(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
        {
            var box = new Cuboidd(pos.X + entityBoxRel.X1, pos.Y + entityBoxRel.Y1, pos.Z + entityBoxRel.Z1, pos.X + entityBoxRel.X2, pos.Y + entityBoxRel.Y2, pos.Z + entityBoxRel.Z2);
            for (int x = (int)Math.Floor(box.X1); x <= (int)Math.Floor(box.X2); x++)
                for (int y = (int)Math.Floor(box.Y1); y <= (int)Math.Floor(box.Y2); y++)
                    for (int z = (int)Math.Floor(box.Z1); z <= (int)Math.Floor(box.Z2); z++)
                    {
                        var bpos = new BlockPos(x, y, z);
                        var block = blockAccessor.GetBlock(bpos);
                        var boxes = block?.GetCollisionBoxes(blockAccessor, bpos);
                        if (boxes == null) continue;
                        foreach (var b in boxes)
                        {
                            if (b == null) continue;
                            bool overlap = alsoCheckTouch
                                ? box.X1 <= x + b.X2 && box.X2 >= x + b.X1 && box.Y1 <= y + b.Y2 && box.Y2 >= y + b.Y1 && box.Z1 <= z + b.Z2 && box.Z2 >= z + b.Z1
                                : box.X1 < x + b.X2 && box.X2 > x + b.X1 && box.Y1 < y + b.Y2 && box.Y2 > y + b.Y1 && box.Z1 < z + b.Z2 && box.Z2 > z + b.Z1;
                            if (overlap) return true;
                        }
                    }
            return false;
        }
    }
}
