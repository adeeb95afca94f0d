// Stand-in of the maker's library type ArcanumLib.Gui.Theme.BrassTheme: the brass look of the maker's dialogs.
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
    public static class BrassTheme
    {
        public static GuiThemePalette Palette = new GuiThemePalette();
    }
}
