// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextAreaHelper: adds a text area to a composer and finds it again by key.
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
    public static class GuiElementTextAreaHelper
    {
        public static GuiComposer AddTextArea(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextArea(composer.Api, bounds, onTextChanged, font), key);
        public static GuiElementTextArea GetTextArea(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextArea;
    }
}
