// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudElementRenderArgs: what a HUD element renderer gets to draw one element at (X, Y) within width W.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ArcanumLib.Gui.Hud
{
    public class HudElementRenderArgs
    {
        public Cairo.Context Context;
        public IHudRenderContext RenderContext;
        public global::Vintagestory.API.Client.ICoreClientAPI ClientApi;
        public object Snapshot;
        public HudTheme Theme;
        public HudThemeLayout Layout;
        public HudElementDefinition Element;
        public object Definition;
        public double X, Y, W, Pad;
        public double IconSize;
        public double IconGap;
    }
}
