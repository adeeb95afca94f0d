// Stand-in of the game's type Vintagestory.Server.CoreServerEventManager: the server's event manager core, which runs the game tick listeners.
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
    public class CoreServerEventManager : Vintagestory.Common.EventManagerBase
    {
        public CoreServerEventManager(Func<long> clock) : base(clock) { }

        /// <summary>Runs the main thread tasks, the due tick listeners and delayed callbacks.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TriggerGameTick(long ellapsedMilliseconds, IWorldAccessor world) => Tick();
    }
}
