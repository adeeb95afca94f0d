// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumDropdown: a dropdown of values with their shown names.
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
    public class ArcanumDropdown : GuiElement
    {
        public string[] Values, Names;
        public int SelectedIndex;
        public bool Enabled = true;
        readonly Action<string, bool> onSelectionChanged;
        public ArcanumDropdown(ICoreClientAPI capi, string[] values, string[] names, int selectedIndex, Action<string, bool> onSelectionChanged, ElementBounds bounds) : base(capi, bounds)
        { Values = values; Names = names; SelectedIndex = selectedIndex; this.onSelectionChanged = onSelectionChanged; }
        public string SelectedValue => SelectedIndex >= 0 && SelectedIndex < Values.Length ? Values[SelectedIndex] : null;
        /// <summary>Opens the list, as a click on the dropdown does.</summary>
        public GuiDialogArcanumDropdown Open()
        {
            var popup = new GuiDialogArcanumDropdown(api, this);
            popup.TryOpen();
            return popup;
        }
        /// <summary>Picks an entry, as a click on it in the open list does.</summary>
        public void Choose(int index)
        {
            GuiDialogArcanumDropdown.CloseCurrent();
            if (!Enabled || index < 0 || index >= Values.Length) return;
            SelectedIndex = index;
            onSelectionChanged?.Invoke(Values[index], true);
        }
    }
}
