// Stand-in of the game's type Vintagestory.API.Common.CompositeShape: a shape reference of a block.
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

namespace Vintagestory.API.Common
{
    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateX, rotateY, rotateZ;
        public CompositeShape[] Overlays;
        public string[] IgnoreElements;
        public float Scale = 1f;
        public float offsetX, offsetY, offsetZ;
        public bool VoxelizeTexture;
        public Vec3f RotateXYZCopy => new Vec3f(rotateX, rotateY, rotateZ);
        /// <summary>
        /// This clone is shallow: it shares Overlays, IgnoreElements and Base with the source. The
        /// game's Clone also clones the overlays.
        /// </summary>
        public CompositeShape Clone() => (CompositeShape)MemberwiseClone();
    }
}
