// Stand-in of the game's type Vintagestory.GameContent.BlockGenericTypedContainer: a chest-like block with types.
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

namespace Vintagestory.GameContent
{
    public class BlockGenericTypedContainer : Block
    {
        /// <summary>
        /// Returns an empty mesh; the game's version tesselates the chest shape.
        /// </summary>
        public MeshData GenMesh(ICoreClientAPI capi, string type, string shapename, ITesselatorAPI tesselator = null, Vec3f rotation = null, int altTexNumber = 0) => new MeshData();
    }
}
