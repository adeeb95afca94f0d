// Stand-in of the game's type Vintagestory.API.Client.GuiElementStaticTextHelper: the composer's helpers for fixed texts.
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
    /// <summary>
    /// Adds the static text without fitting its bounds to the text, unlike the game's helper, which
    /// auto-sizes the box.
    /// </summary>
    public static class GuiElementStaticTextHelper
    {
        public static GuiComposer AddStaticTextAutoBoxSize(this GuiComposer composer, string text, CairoFont font, EnumTextOrientation orientation, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementStaticText(composer.Api, text, orientation, bounds, font), key);
    }
}
