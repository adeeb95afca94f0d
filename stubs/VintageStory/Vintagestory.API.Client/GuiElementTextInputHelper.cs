// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextInputHelper: the composer's helpers for text inputs.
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
    public static class GuiElementTextInputHelper
    {
        /// <summary>
        /// The font goes to a stub input that drops it, while the game's helper falls back to its
        /// default text-input font when none is given.
        /// </summary>
        public static GuiComposer AddTextInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextInput(composer.Api, bounds, onTextChanged, font), key);
        public static GuiComposer AddTextArea(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextArea(composer.Api, bounds, onTextChanged, font), key);
        public static GuiElementTextArea GetTextArea(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextArea;
        public static GuiElementTextInput GetTextInput(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextInput;
        public static GuiComposer AddNumberInput(this GuiComposer composer, ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null)
            => composer.AddInteractiveElement(new GuiElementNumberInput(composer.Api, bounds, onTextChanged, font), key);
        public static GuiElementNumberInput GetNumberInput(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementNumberInput;
    }
}
