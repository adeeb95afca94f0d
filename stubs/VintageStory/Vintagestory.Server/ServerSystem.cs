// Stand-in of the game's type Vintagestory.Server.ServerSystem: one of the engine's server systems, ticked by the server's main loop.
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
    public abstract class ServerSystem
    {
        protected ServerMain server;
        protected ServerSystem(ServerMain server) { this.server = server; }
        public virtual void OnServerTick(float dt) { }
    }
}
