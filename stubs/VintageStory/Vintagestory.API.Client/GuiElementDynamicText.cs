// Stand-in of the game's type Vintagestory.API.Client.GuiElementDynamicText: a text that can be changed after composing.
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
    public class GuiElementDynamicText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; Font = font; }
        /// <summary>
        /// This only stores the text and ignores autoHeight, forceRedraw and async, while the
        /// game's element redraws the text and can resize its bounds.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) { Text = text; }
    }
}
