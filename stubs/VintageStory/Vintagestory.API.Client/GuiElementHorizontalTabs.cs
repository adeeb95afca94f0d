// Stand-in of the game's type Vintagestory.API.Client.GuiElementHorizontalTabs: a strip of tabs side by side (drawing is the engine's).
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
    public class GuiElementHorizontalTabs : GuiElement
    {
        public GuiTab[] tabs;

        public GuiElementHorizontalTabs(ICoreClientAPI capi, GuiTab[] tabs, ElementBounds bounds) : base(capi, bounds) { this.tabs = tabs; }
    }
}
