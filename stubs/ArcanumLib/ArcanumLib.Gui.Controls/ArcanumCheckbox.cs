// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumCheckbox: a checkbox with a label; a click flips it while it is enabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Controls
{
    public class ArcanumCheckbox : GuiElement
    {
        public string Text;
        public bool On;
        public bool Enabled = true;
        readonly Action<bool> onToggle;
        public ArcanumCheckbox(ICoreClientAPI capi, string text, bool on, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds)
        { Text = text; On = on; this.onToggle = onToggle; }
        public void Toggle() { if (!Enabled) return; On = !On; onToggle?.Invoke(On); }
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { args.Handled = true; Toggle(); }
    }
}
