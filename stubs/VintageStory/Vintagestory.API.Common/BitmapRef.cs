// Stand-in of the game's type Vintagestory.API.Common.BitmapRef: a bitmap the engine made from an asset.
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

namespace Vintagestory.API.Common
{
    public abstract class BitmapRef : IBitmap, IDisposable
    {
        public abstract int Width { get; }
        public abstract int Height { get; }
        public abstract int[] Pixels { get; }
        public abstract void Dispose();
    }
}
