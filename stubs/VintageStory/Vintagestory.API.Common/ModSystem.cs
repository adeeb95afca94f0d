// Stand-in of the game's type Vintagestory.API.Common.ModSystem: a plain stand-in written from the parts' calls.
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

namespace Vintagestory.API.Common
{
    public abstract class ModSystem
    {
        public Mod Mod { get; set; }
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual bool ShouldLoad(ICoreAPI api) => ShouldLoad(api.Side);
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }
}
