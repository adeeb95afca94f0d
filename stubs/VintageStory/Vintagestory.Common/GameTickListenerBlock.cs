// Stand-in of the game's type Vintagestory.Common.GameTickListenerBlock: a game tick listener registered for a block position.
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
    public class GameTickListenerBlock
    {
        public Action<IWorldAccessor, BlockPos, float> Handler;
        /// <summary>A handler that takes the seconds only (used when no position handler is set).</summary>
        public Action<float> HandlerBare;
        public IWorldAccessor World;
        public BlockPos Pos;
        public int Millisecondinterval;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnTriggered(float dt)
        {
            if (Handler != null) Handler(World, Pos, dt); else HandlerBare?.Invoke(dt);
        }
    }
}
