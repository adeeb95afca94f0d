// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextArea: a multi-line text input (holds its text; drawing is a no-op).
// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextArea: a multi-line text input; holds its text.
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
    public class GuiElementTextArea : GuiElementTextInput
    {
        public GuiElementTextArea(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(capi, bounds, onTextChanged, font) { }
    }
}
