// Stand-in of the game's type Vintagestory.API.Client.GuiElement: the base of GUI elements; the GUI scale is 1.
// Stand-in of the game's type Vintagestory.API.Client.GuiElement: an element of a composed dialog; the mouse handlers are how a click reaches it.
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
        public ElementBounds Bounds;
        public GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
        public virtual void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) { }
        public virtual void Dispose() { }
    }
}
