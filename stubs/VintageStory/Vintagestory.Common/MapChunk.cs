// Stand-in of the game's type Vintagestory.Common.MapChunk: a loaded column of chunks with its mod data.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Keeps mod data in memory by key; a missing key gives null, and MarkDirty does nothing.
    /// </summary>
    public class MapChunk : IMapChunk
    {
        readonly Dictionary<string, byte[]> moddata = new Dictionary<string, byte[]>();
        public ushort[] RainHeightMap { get; } = new ushort[32 * 32];
        public void MarkDirty() { }
        public byte[] GetModdata(string key) => moddata.TryGetValue(key, out var data) ? data : null;
        public void SetModdata(string key, byte[] data) => moddata[key] = data;
    }
}
