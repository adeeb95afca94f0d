// Stand-in of the game's type Vintagestory.GameContent.GuiDialogTextInput: a small dialog with one text area and its Save and Cancel buttons; OnSave receives the text.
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
        /// <summary>The text area "text" holds the text; the "save" button saves it, "cancel" closes without saving.</summary>
        public GuiDialogTextInput(string DialogTitle, string text, ICoreClientAPI capi, TextAreaConfig config) : base(DialogTitle, capi)
        {
            Text = text; Config = config;
            SingleComposer = capi.Gui.CreateCompo("textinput", ElementBounds.Fixed(0, 0, 300, 150))
                .AddTextArea(ElementBounds.Fixed(10, 10, 280, 90), t => Text = t, CairoFont.WhiteSmallText(), "text")
                .AddButton(Lang.Get("Cancel"), () => TryClose(), ElementBounds.Fixed(10, 110, 100, 30), EnumButtonStyle.Normal, "cancel")
                .AddButton(Lang.Get("Save"), () => { Save(Text); return true; }, ElementBounds.Fixed(190, 110, 100, 30), EnumButtonStyle.Normal, "save")
                .Compose();
            SingleComposer.GetTextArea("text").SetValue(text);
        }
        public void Save(string text) { Text = text; OnSave?.Invoke(text); TryClose(); }
    }
}
