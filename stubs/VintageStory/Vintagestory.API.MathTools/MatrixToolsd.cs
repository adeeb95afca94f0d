// Stand-in of the game's type Vintagestory.API.MathTools.MatrixToolsd: double matrix helpers.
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
    public static class MatrixToolsd
    {
        /// <summary>Projects a world position to screen coordinates (x, y in pixels, z the depth).</summary>
        public static Vec3d Project(Vec3d pos, double[] projection, double[] view, int width, int height)
        {
            double[] v = { pos.X, pos.Y, pos.Z, 1 };
            double[] Mul(double[] m, double[] x) { var r = new double[4]; for (int i = 0; i < 4; i++) for (int k = 0; k < 4; k++) r[i] += m[k * 4 + i] * x[k]; return r; }
            var clip = Mul(projection, Mul(view, v));
            if (clip[3] == 0) return new Vec3d(0, 0, -1);
            return new Vec3d((clip[0] / clip[3] * 0.5 + 0.5) * width, (clip[1] / clip[3] * 0.5 + 0.5) * height, clip[3]);
        }
    }
}
