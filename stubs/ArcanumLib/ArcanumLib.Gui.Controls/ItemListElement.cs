// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ItemListElement: a scrollable list of item rows; a click on a row that is not disabled reports its id (drawing is a no-op).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public class ItemListElement : GuiElement
    {
        public const double RowHeight = 48;
        private readonly Action<string> onRowClicked;
        public List<ItemListRow> Rows { get; }
        public float ScrollOffset { get; private set; }

        public ItemListElement(ICoreClientAPI capi, ElementBounds bounds, List<ItemListRow> rows, Action<string> onRowClicked) : base(capi, bounds)
        {
            Rows = rows ?? new List<ItemListRow>();
            this.onRowClicked = onRowClicked;
        }

        public void SetScroll(float offset) => ScrollOffset = Math.Max(0, offset);

        /// <summary>The row under the given height inside the list (scroll included), or null.</summary>
        public ItemListRow RowAt(double localY)
        {
            int index = (int)Math.Floor((localY + ScrollOffset) / scaled(RowHeight));
            return index >= 0 && index < Rows.Count ? Rows[index] : null;
        }

        public override void OnMouseDownOnElement(ICoreClientAPI api, MouseEvent args)
        {
            var row = RowAt(args.Y - Bounds.renderY);
            if (row == null || row.Status == ItemRowStatus.Disabled) return;
            args.Handled = true;
            onRowClicked?.Invoke(row.Id);
        }
    }
}
