// Stand-in of the game's type Vintagestory.API.Client.GuiElementEditableTextBase: the base of editable text elements (text input, text area): holds the text and tells the handler when it is set.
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
    public abstract class GuiElementEditableTextBase : GuiElement
    {
        string text = "";
        readonly Action<string> onTextChanged;
        public GuiElementEditableTextBase(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged) : base(capi, bounds) { this.onTextChanged = onTextChanged; }
        public string GetText() => text;
        public void SetValue(string text, bool setCaretPosToEnd = true)
        {
            this.text = text ?? "";
            onTextChanged?.Invoke(this.text);
        }
    }
}
