// Stand-in of the game's type Vintagestory.API.MathTools.Matrixf: a 4x4 matrix object over Mat4f.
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
    public class Matrixf
    {
        public float[] Values = Mat4f.Create();
        public Matrixf Identity() { Mat4f.Identity(Values); return this; }
        public Matrixf Translate(double x, double y, double z) { Mat4f.Translate(Values, Values, (float)x, (float)y, (float)z); return this; }
        public Matrixf Translate(float x, float y, float z) { Mat4f.Translate(Values, Values, x, y, z); return this; }
    }
}
