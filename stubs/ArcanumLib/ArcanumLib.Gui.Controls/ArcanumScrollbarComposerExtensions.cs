// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumScrollbarComposerExtensions: adds an ArcanumScrollbar to a composer.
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

namespace ArcanumLib.Gui.Controls
{
    public static class ArcanumScrollbarComposerExtensions
    {
        public static GuiComposer AddArcanumScrollbar(this GuiComposer composer, Action<float> onNewValue, ElementBounds bounds, string key = null)
            => composer.AddInteractiveElement(new ArcanumScrollbar(composer.Api, onNewValue, bounds), key);
    }
}
