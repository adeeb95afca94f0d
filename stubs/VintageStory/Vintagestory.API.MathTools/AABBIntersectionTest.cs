// Stand-in of the game's type Vintagestory.API.MathTools.AABBIntersectionTest: the ray versus box test of the picking code.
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

namespace Vintagestory.API.MathTools
{
    public class AABBIntersectionTest
    {
        public BlockFacing hitOnBlockFace;
        public IWorldIntersectionSupplier blockSelectionTester;
        public AABBIntersectionTest() { }
        public AABBIntersectionTest(IWorldIntersectionSupplier blockSelectionTester) { this.blockSelectionTester = blockSelectionTester; }
        public Ray ray = new Ray();
        public Vec3d hitPosition = new Vec3d();

        /// <summary>The ray against a box given relative to a position.</summary>
        public bool RayIntersectsWithCuboid(Cuboidf selectionBox, double posX, double posY, double posZ)
        {
            if (selectionBox == null) return false;
            BlockFacing face = null; Vec3d hit = null;
            return RayIntersectsWithCuboid(new Cuboidd(posX + selectionBox.X1, posY + selectionBox.Y1, posZ + selectionBox.Z1, posX + selectionBox.X2, posY + selectionBox.Y2, posZ + selectionBox.Z2), ref face, ref hit);
        }
        /// <summary>Slab test of the ray against the box; on a hit the hit position is stored.</summary>
        public bool RayIntersectsWithCuboid(Cuboidd box, ref BlockFacing hitOnBlockFace, ref Vec3d hitPosition)
        {
            double tmin = 0, tmax = 1;
            double[] o = { ray.origin.X, ray.origin.Y, ray.origin.Z }, d = { ray.dir.X, ray.dir.Y, ray.dir.Z };
            double[] lo = { box.X1, box.Y1, box.Z1 }, hi = { box.X2, box.Y2, box.Z2 };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                double t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // Only the hit position is stored. The game's test also reports which face was hit,
            // but this stub never sets the hitOnBlockFace argument or the field.
            hitPosition = new Vec3d(o[0] + d[0] * tmin, o[1] + d[1] * tmin, o[2] + d[2] * tmin);
            this.hitPosition = hitPosition;
            return true;
        }
    }
}
