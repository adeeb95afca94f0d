// Stand-in of the game's type Vintagestory.API.Client.GuiElementCustomDrawHelper: composer helpers for custom-drawn elements.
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

namespace Vintagestory.API.Client
{
    public static class GuiElementCustomDrawHelper
    {
        /// <summary>A custom-drawn element that can be redrawn later through GetCustomDraw(key).Redraw().</summary>
        public static GuiComposer AddDynamicCustomDraw(this GuiComposer composer, ElementBounds bounds, DrawDelegateWithBounds onDraw, string key = null)
            => composer.AddInteractiveElement(new GuiElementCustomDraw(composer.Api, bounds, onDraw), key);

        public static GuiElementCustomDraw GetCustomDraw(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementCustomDraw;
    }
}
