// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextButton: a button: a click (mouse up on it) calls its handler.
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
    /// <summary>
    /// The fonts and button style are accepted but unused, and nothing is drawn; a mouse up only
    /// calls the handler.
    /// </summary>
    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        readonly ActionConsumable onClick;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        {
            Text = text; this.onClick = onClick;
        }
        public override void OnMouseUpOnElement(ICoreClientAPI api, MouseEvent args) { args.Handled = onClick?.Invoke() ?? false; }
    }
}
