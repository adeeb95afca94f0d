// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumButton: a button; a click runs its handler while it is enabled.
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
    public class ArcanumButton : GuiElement
    {
        public string Text;
        public ArcanumButtonStyle Style;
        public bool Enabled = true;
        readonly Func<bool> onClick;
        public ArcanumButton(ICoreClientAPI capi, string text, Func<bool> onClick, ElementBounds bounds, ArcanumButtonStyle style) : base(capi, bounds)
        { Text = text; this.onClick = onClick; Style = style; }
        /// <summary>A button with its own font and background colour (ARGB) whose click always counts as handled.</summary>
        public ArcanumButton(ICoreClientAPI capi, ElementBounds bounds, Action onClick, string text, CairoFont font, int backgroundColor)
            : this(capi, text, () => { onClick?.Invoke(); return true; }, bounds, ArcanumButtonStyle.Default) { BackgroundColor = backgroundColor; }
        public int BackgroundColor;
        /// <summary>What a mouse click on the button does.</summary>
        public bool Click() => Enabled && onClick != null && onClick();
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { args.Handled = true; Click(); }
    }
}
