// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ItemRowStatus: the state a row of an item list shows.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace ArcanumLib.Gui.Controls
{
    public enum ItemRowStatus { Ok, Warning, Disabled }
}
