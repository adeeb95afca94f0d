// Stand-in of the maker's library type ArcanumLib.Gui.Hud.IHudElementRenderer: draws and measures HUD elements of its types.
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
    public interface IHudElementRenderer
    {
        /// <summary>Element types this renderer draws.</summary>
        IReadOnlyList<string> SupportedTypes { get; }
        /// <summary>Draws the element; returns the height used.</summary>
        double Draw(HudElementRenderArgs args);
        double MeasureHeight(HudElementMeasureArgs args);
        double MeasureMinWidth(HudElementMeasureArgs args);
    }
}
