// Stand-in of the game's type Vintagestory.API.Client.ITerrainMeshPool: a pool that block meshes are added to.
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

namespace Vintagestory.API.Client
{
    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
        /// <summary>
        /// The matrix is ignored here and the mesh is added as it is, unlike the game, which
        /// applies the transform first.
        /// </summary>
        void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1) => AddMeshData(data, lodLevel);
        void AddMeshData(MeshData data, ColorMapData colorMapData, int lodlevel = 1) => AddMeshData(data, lodlevel);
    }
}
