// Stand-in of the game's type Vintagestory.API.Client.LineMeshUtil: line mesh helpers.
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

namespace Vintagestory.API.Client
{
    public static class LineMeshUtil
    {
        /// <summary>The twelve edges of the unit cube from -1 to 1, as a line mesh.</summary>
        public static MeshData GetCube(int color)
        {
            var mesh = new MeshData(); mesh.SetMode(EnumDrawMode.Lines);
            for (int i = 0; i < 8; i++) mesh.AddVertex((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1, 0, 0, color);
            foreach (var (a, b) in new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) }) mesh.AddIndices(a, b);
            return mesh;
        }
    }
}
