// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ItemListRow: one row of an item list: id, icon item, title, subtitle, status, tooltip.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public class ItemListRow
    {
        public string Id;
        public string IconItemCode;
        public string IconUcontents;
        public string Title;
        public string Subtitle;
        public ItemRowStatus Status;
        public string TooltipText;
    }
}
