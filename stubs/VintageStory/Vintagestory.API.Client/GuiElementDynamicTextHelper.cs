// Stand-in of the game's type Vintagestory.API.Client.GuiElementDynamicTextHelper: the composer's helpers for changeable texts.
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
    public static class GuiElementDynamicTextHelper
    {
        public static GuiComposer AddDynamicText(this GuiComposer composer, string text, CairoFont font, ElementBounds bounds, string key = null)
            => composer.AddStaticElement(new GuiElementDynamicText(composer.Api, text, font, bounds), key);
        public static GuiElementDynamicText GetDynamicText(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementDynamicText;
    }
}
