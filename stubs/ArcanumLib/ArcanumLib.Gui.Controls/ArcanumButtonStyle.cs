// Stand-in of the maker's library type ArcanumLib.Gui.Controls.ArcanumButtonStyle: the look of a button.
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
    public enum ArcanumButtonStyle { Default, Primary, Secondary, Destructive, Active, Sacred, Danger, Small, Ghost, Green, Normal, Tab, Confirm }
}
