// Stand-in of the maker's library type ArcanumLib.Gui.Hud.IHudRenderContext: what a HUD element renderer may ask of the panel it draws on.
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
    public interface IHudRenderContext
    {
        ICoreClientAPI Api { get; }
        long SnapshotReceivedMs { get; }
        bool TextShadow { get; }
        ArcanumLib.Gui.Theme.RGBA ThemeRGBA(string key, double alpha = 1.0);
        double ThemeFont(string key);
        ArcanumLib.Gui.Theme.RGBA ResolveTextColor(HudElementDefinition el, string themeKey);
        void DrawText(Cairo.Context ctx, string text, double x, double y, ArcanumLib.Gui.Theme.RGBA color);
        bool DrawIcon(Cairo.Context ctx, string icon, double cx, double cy, double sz, ArcanumLib.Gui.Theme.RGBA color, ArcanumLib.Gui.Theme.RGBA accent);
        string ResolveText(string text);
        long InterpolatedElapsedMs();
    }
}
