// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumTooltip: a tooltip shown while the mouse is over its bounds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Controls
{
    public class ArcanumTooltip : GuiElement
    {
        public string Text;
        public ArcanumTooltip(ICoreClientAPI capi, ElementBounds bounds, string text) : base(capi, bounds) { Text = text; }
    }
}
