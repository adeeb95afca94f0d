// Stand-in of the game's type Vintagestory.Common.GameMain: the common base of the client's and server's game instance.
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
    /// Lets the world serve as its own intersection supplier; the overridable ray trace leaves both
    /// selections unchanged.
    /// </summary>
    public abstract class GameMain : GameWorld, IWorldIntersectionSupplier
    {
        public virtual IWorldAccessor World => this;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RayTraceForSelection(Ray ray, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null) => RayTraceForSelection(this, ray, ref blockSelection, ref entitySelection, bfilter, efilter);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void RayTraceForSelection(IWorldIntersectionSupplier supplier, Ray ray, ref BlockSelection blockSelection, ref EntitySelection entitySelection, BlockFilter bfilter = null, EntityFilter efilter = null) { }
    }
}
