// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumList: a scrolling list of items shown by their labels; a click on a row runs the handler.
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
    public class ArcanumList<T> : GuiElement
    {
        public List<T> Items;
        public int RowHeight;
        public int SelectedIndex = -1;
        readonly Func<T, string> label;
        readonly Action<T, int> onClick;
        public ArcanumList(ICoreClientAPI capi, List<T> items, ElementBounds bounds, Func<T, string> label, int rowHeight, Action<T, int> onClick) : base(capi, bounds)
        { Items = items; this.label = label; RowHeight = rowHeight; this.onClick = onClick; }
        public string Label(int index) => label(Items[index]);
        public void Select(int index) { SelectedIndex = index >= 0 && index < Items.Count ? index : -1; }
        public void Click(int index)
        {
            if (index < 0 || index >= Items.Count) return;
            Select(index);
            onClick?.Invoke(Items[index], index);
        }
        /// <summary>A mouse press picks the row under it.</summary>
        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args) { args.Handled = true; Click((int)((args.Y - Bounds.renderY) / scaled(RowHeight))); }
    }
}
