// Stand-in of the game's type Vintagestory.API.Client.ITesselatorManager: cached shapes and meshes of blocks (empty in the stand-in).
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
    public interface ITesselatorManager
    {
        /// <summary>
        /// These return new empty objects, whereas the game returns cached shapes and tesselated
        /// meshes.
        /// </summary>
        Shape GetCachedShape(AssetLocation location) => new Shape();
        MeshData GetDefaultBlockMesh(Block block) => new MeshData();
        MultiTextureMeshRef GetDefaultBlockMeshRef(Block block) => new MultiTextureMeshRef();
        MultiTextureMeshRef GetDefaultItemMeshRef(Item item) => new MultiTextureMeshRef();
    }
}
