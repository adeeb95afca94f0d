// Stand-in of the game's type Vintagestory.Server.ServerConfig: the server's settings as kept in memory.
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

namespace Vintagestory.Server
{
    public class ServerConfig : IServerConfig
    {
        /// <summary>The one server config of the process.</summary>
        public static readonly ServerConfig Shared = new ServerConfig();
        public int MaxClients { get; set; } = 16;
        /// <summary>The server's view distance in chunks: chunk columns farther than this from every player are unloaded (the host's --viewdistance, in blocks / 32).</summary>
        public int MaxChunkRadius { get; set; } = 2;
    }
}
