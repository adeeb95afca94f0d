// Stand-in of the game's type Vintagestory.Server.ServerSystemLoadAndSaveGame: the server system that loads and saves the world; holds the lock a save runs under.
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
    public class ServerSystemLoadAndSaveGame
    {
        internal readonly object savingLock = new object();
        /// <summary>The save system's tick on the chunk thread; the stand-in has nothing pending to save.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnSeparateThreadTick() { lock (savingLock) { } }
    }
}
