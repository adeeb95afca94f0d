// Stand-in of the maker's library type ArcanumLib.Hologram.HologramTextureOptions: how a hologram text is laid out (font size, line width, padding, colour).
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

namespace ArcanumLib.Hologram
{
    public class HologramTextureOptions
    {
        public float FontSize = 16f;
        public float LineWidth = 400f;
        public int PaddingTop, PaddingBottom, PaddingX;
        public bool DrawBackground = true;
        public ArcanumLib.Gui.Theme.RGBA TextColor = new ArcanumLib.Gui.Theme.RGBA(1, 1, 1, 1);
    }
}
