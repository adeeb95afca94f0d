// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudElementMeasureArgs: what a HUD element renderer gets to measure one element.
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

namespace ArcanumLib.Gui.Hud
{
    public class HudElementMeasureArgs
    {
        public Cairo.Context Context;
        public object Snapshot;
        public HudTheme Theme;
        public HudThemeLayout Layout;
        public HudElementDefinition Element;
        public object Definition;
        public double IconSize;
        public double IconGap;
    }
}
