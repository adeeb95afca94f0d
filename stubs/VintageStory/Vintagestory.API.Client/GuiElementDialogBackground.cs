// Stand-in of the game's type Vintagestory.API.Client.GuiElementDialogBackground: a dialog's background.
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
    public class GuiElementDialogBackground : GuiElement
    {
        /// <summary>
        /// The title bar flag, stroke width and alpha are ignored and nothing is drawn, unlike the
        /// game's element, which paints the dialog backdrop when composed.
        /// </summary>
        public GuiElementDialogBackground(ICoreClientAPI capi, ElementBounds bounds, bool withTitleBar, double strokeWidth = 0, float alpha = 1) : base(capi, bounds) { }
    }
}
