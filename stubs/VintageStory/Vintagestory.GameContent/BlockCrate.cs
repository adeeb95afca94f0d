// Stand-in of the game's type Vintagestory.GameContent.BlockCrate: the crate block: its types' properties from the block attributes.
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
    public class BlockCrate : Block
    {
        CrateProperties props;
        public CrateProperties Props => props ??= Attributes?.AsObject<CrateProperties>() ?? new CrateProperties();
        /// <summary>
        /// Always returns an empty mesh in this stub and ignores every argument. The game's crate
        /// builds its mesh from the crate's shape, type, label and lid state.
        /// </summary>
        public MeshData GenMesh(ICoreClientAPI capi, ItemStack contentStack, string type, string label, string lidState, CompositeShape cshape, Vec3f rotation = null) => new MeshData();
    }
}
