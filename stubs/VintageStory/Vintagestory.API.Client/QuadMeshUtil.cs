// Stand-in of the game's type Vintagestory.API.Client.QuadMeshUtil: builds quad meshes (the stand-in keeps no geometry).
// Stand-in of the game's type Vintagestory.API.Client.QuadMeshUtil: builds the mesh of a flat quad; the stand-in keeps no vertices, only an empty mesh.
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
    public static class QuadMeshUtil
    {
        public static MeshData GetCustomQuadModelData(float u, float v, float u2, float v2, float dx, float dy, float dw, float dh, byte r, byte g, byte b, byte a)
            => new MeshData();
    }
}
