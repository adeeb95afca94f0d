// Stand-in of the game's type Vintagestory.API.Client.GuiElementStaticText: a line of static text (drawing text is the engine's, not done; the text is kept).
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
    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public CairoFont Font;
        public EnumTextOrientation Orientation;
        public GuiElementStaticText(ICoreClientAPI capi, string text, EnumTextOrientation orientation, ElementBounds bounds, CairoFont font) : base(capi, bounds)
        {
            Text = text; Orientation = orientation; Font = font;
        }
        public void SetValue(string text) => Text = text;
    }
}
