// Stand-in of the maker's library type ArcanumLib.Gui.RadialMenu.RadialMenuItem: one entry of a radial menu.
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

namespace ArcanumLib.Gui.RadialMenu
{
    public class RadialMenuItem
    {
        public string Label;
        public string Description;
        /// <summary>Name of a built-in icon the style draws (used when no CustomIconDraw is set).</summary>
        public string Icon;
        /// <summary>Draws the item's icon at (cx, cy) with the size.</summary>
        public Action<Cairo.Context, float, float, float> CustomIconDraw;
        public Action Action;
        public bool CloseAfterClick = true;
        public bool Disabled;
        public bool IsActive;
    }
}
