// Stand-in of the game's type Vintagestory.API.Client.GuiElementTextButtonHelper: the composer's helpers for buttons.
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
    /// Both helpers build the same button with white small text as normal and hover font, whereas
    /// the game picks button fonts and a smaller one for small buttons.
    /// </summary>
    public static class GuiElementTextButtonHelper
    {
        public static GuiComposer AddButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.AddInteractiveElement(new GuiElementTextButton(composer.Api, text, CairoFont.WhiteSmallText(), CairoFont.WhiteSmallText(), onClick, bounds, style), key);
        public static GuiComposer AddSmallButton(this GuiComposer composer, string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => composer.AddButton(text, onClick, bounds, style, key);
        public static GuiElementTextButton GetButton(this GuiComposer composer, string key) => composer.GetElement(key) as GuiElementTextButton;
    }
}
