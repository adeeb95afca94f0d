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
        public CairoFont Font;
        public int MaxWidth;
        public bool AutoDisplay = true, AutoWidth, FollowMouse, Visible;
        public bool fillBounds;
        public bool RenderAsPremultipliedAlpha = true;
        public float ZPosition;

        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds, TextBackground background) : this(capi, text, font, maxWidth, bounds) { Background = background; }
        public TextBackground Background;
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, bounds)
        {
            Text = text; Font = font; MaxWidth = maxWidth;
        }

        /// <summary>
        /// These setters only store the flag, and nothing here draws the text on hover, unlike the
        /// game's element, which reads these flags when it renders.
        /// </summary>
        public void SetNewText(string text) => Text = text;
        public void SetAutoDisplay(bool on) => AutoDisplay = on;
        public void SetAutoWidth(bool on) => AutoWidth = on;
        public void SetFollowMouse(bool on) => FollowMouse = on;
        public void SetVisible(bool on) => Visible = on;
    }
}
