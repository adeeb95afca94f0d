// Stand-in of the game's type Vintagestory.API.Client.GuiElementSwitchHelper: the composer's helpers for switches.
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
    public static class GuiElementSwitchHelper
    {
        /// <summary>
        /// The size and padding go to a stub switch constructor that drops them, while the game's
        /// switch uses them for its drawn size and inner padding.
        /// </summary>
        public static GuiComposer AddSwitch(this GuiComposer composer, Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4)
            => composer.AddInteractiveElement(new GuiElementSwitch(composer.Api, onToggle, bounds, size, padding), key);
        public static GuiElementSwitch GetSwitch(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementSwitch;
    }
}
