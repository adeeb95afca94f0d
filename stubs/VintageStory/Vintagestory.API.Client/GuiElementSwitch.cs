// Stand-in of the game's type Vintagestory.API.Client.GuiElementSwitch: an on/off switch: a click turns it and calls its handler.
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
    public class GuiElementSwitch : GuiElement
    {
        public bool On;
        readonly Action<bool> handler;
        public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggle, ElementBounds bounds, double size = 30, double padding = 5) : base(capi, bounds) { handler = onToggle; }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { On = !On; handler?.Invoke(On); args.Handled = true; }
        /// <summary>Sets the shown state and calls no handler.</summary>
        public void SetValue(bool on) => On = on;
    }
}
