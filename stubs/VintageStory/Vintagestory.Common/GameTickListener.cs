// Stand-in of the game's type Vintagestory.Common.GameTickListener: a registered game tick listener.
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
    public class GameTickListener
    {
        public long ListenerId;
        public Action<float> Handler;
        public int Millisecondinterval;

        /// <summary>Runs the handler with the seconds passed since its last run.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnTriggered(float dt) => Handler(dt);
    }
}
