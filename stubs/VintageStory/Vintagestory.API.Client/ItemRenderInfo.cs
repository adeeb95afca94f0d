// Stand-in of the game's type Vintagestory.API.Client.ItemRenderInfo: how an item is rendered this frame.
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
    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public ModelTransform Transform;
        public bool CullFaces = true;
        public float AlphaTest = 0.05f;
    }
}
