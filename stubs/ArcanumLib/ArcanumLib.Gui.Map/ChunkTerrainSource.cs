// Stand-in of the maker's library type ArcanumLib.Gui.Map.ChunkTerrainSource: the colours of explored chunks for chunk maps, read from the client's map (none in the stand-in).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Map
{
    public class ChunkTerrainSource : IDisposable
    {
        readonly ICoreClientAPI capi;
        public ChunkTerrainSource(ICoreClientAPI capi) { this.capi = capi; }
        public void Dispose() { }
    }
}
