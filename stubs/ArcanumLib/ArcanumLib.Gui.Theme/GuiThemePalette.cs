// Stand-in of the maker's library type ArcanumLib.Gui.Theme.GuiThemePalette: the colours of a GUI theme.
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

namespace ArcanumLib.Gui.Theme
{
    public class GuiThemePalette
    {
        public RGBA TextPrimary = RGBA.From(240, 228, 205);
        public RGBA TextSecondary = RGBA.From(190, 172, 140);
    }
}
