// Stand-in of the game's type Vintagestory.API.Client.GuiElementHoverText: a hover text element; the stand-in keeps its text and visibility.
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
    public class GuiElementHoverText : GuiElement
    {
        public string Text;
        public float ZPosition;
        public bool fillBounds;
        public bool Visible;
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, bounds) { Text = text; }
        public void SetNewText(string text) { Text = text; }
        public void SetVisible(bool on) { Visible = on; }
        public void SetAutoDisplay(bool on) { }
        public void SetAutoWidth(bool on) { }
        public void SetFollowMouse(bool on) { }
    }
}
