// Stand-in of the game's type Vintagestory.GameContent.GuiDialogTextInput: a small dialog with one text input; OnSave receives the text.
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

namespace Vintagestory.GameContent
{
    public class GuiDialogTextInput : GuiDialogGeneric
    {
        public float FontSize => Config?.FontSize ?? 20;
        public string Text;
        public TextAreaConfig Config;
        public Action<string> OnSave;
        public GuiDialogTextInput(string DialogTitle, string text, ICoreClientAPI capi, TextAreaConfig config) : base(DialogTitle, capi) { Text = text; Config = config; }
        public void Save(string text) { Text = text; OnSave?.Invoke(text); TryClose(); }
    }
}
