// Stand-in of the maker's library type ArcanumLib.Gui.Theme.GlyphText: measures and draws text on a Cairo context with its current font.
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
    public static class GlyphText
    {
        public static TextExtents Extents(Context ctx, string text) => ctx.TextExtents(text ?? "");
        public static void Show(Context ctx, string text) => ctx.ShowText(text ?? "");
    }
}
