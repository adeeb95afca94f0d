// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumTextInput: a one-line text input.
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
    public class ArcanumTextInput : GuiElement
    {
        public string Text = "";
        public int MaxLength;
        readonly Action<string> onChanged;
        public ArcanumTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onChanged, int maxLength) : base(capi, bounds)
        { this.onChanged = onChanged; MaxLength = maxLength; }
        public string GetText() => Text;
        /// <summary>Sets the text, cut to the maximum length, and tells the handler.</summary>
        public void SetValue(string text)
        {
            text ??= "";
            if (MaxLength > 0 && text.Length > MaxLength) text = text.Substring(0, MaxLength);
            Text = text;
            onChanged?.Invoke(text);
        }
    }
}
