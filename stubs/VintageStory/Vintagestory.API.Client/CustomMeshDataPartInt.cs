// Stand-in of the game's type Vintagestory.API.Client.CustomMeshDataPartInt: extra per-vertex ints of a mesh.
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
    public class CustomMeshDataPartInt
    {
        public int[] Values = Array.Empty<int>();
        public int Count;
        public void Add(int value) { if (Count >= Values.Length) Array.Resize(ref Values, Math.Max(4, Values.Length * 2)); Values[Count++] = value; }
    }
}
