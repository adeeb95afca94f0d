// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumTabStrip: a row of tabs, one selected.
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
    public class ArcanumTabStrip : GuiElement
    {
        public string[] Tabs;
        public int Selected;
        public bool Enabled = true;
        readonly Action<int> onSelect;
        public ArcanumTabStrip(ICoreClientAPI capi, string[] tabs, int selected, Action<int> onSelect, ElementBounds bounds) : base(capi, bounds)
        { Tabs = tabs; Selected = selected; this.onSelect = onSelect; }
        public void Select(int index)
        {
            if (!Enabled || index < 0 || index >= Tabs.Length) return;
            Selected = index;
            onSelect?.Invoke(index);
        }
    }
}
