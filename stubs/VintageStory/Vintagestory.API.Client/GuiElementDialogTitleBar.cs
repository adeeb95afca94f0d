// Stand-in of the game's type Vintagestory.API.Client.GuiElementDialogTitleBar: a dialog's title bar with its close button.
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
    public class GuiElementDialogTitleBar : GuiElement
    {
        public string Text;
        readonly Action onClose;
        /// <summary>
        /// This stub ignores composer and font and draws nothing; the game's title bar draws its
        /// text and close button.
        /// </summary>
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, GuiComposer composer, Action onClose = null, CairoFont font = null, ElementBounds cellBounds = null) : base(capi, cellBounds)
        {
            Text = text; this.onClose = onClose;
        }
        /// <summary>The close button was clicked.</summary>
        public void OnClose() => onClose?.Invoke();
    }
}
