// Stand-in of the game's type Vintagestory.API.Client.GuiElement: the base of GUI elements; the GUI scale is 1.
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

namespace Vintagestory.API.Client
{
    public abstract class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        protected GuiElement(ICoreClientAPI capi) { api = capi; }
        public static double scaled(double value) => value;
        public virtual void Dispose() { }
    }
}
