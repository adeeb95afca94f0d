// Stand-in of the game's type Vintagestory.API.Client.SelectionChangedDelegate: called with the code of a drop-down entry and whether it is now selected.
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
    public delegate void SelectionChangedDelegate(string code, bool selected);
}
