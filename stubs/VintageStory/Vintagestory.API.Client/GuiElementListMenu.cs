// Stand-in of the game's type Vintagestory.API.Client.GuiElementListMenu: the list a drop-down opens: its values and their names.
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
    /// <summary>
    /// This stub only holds values and names; the game's list menu also draws its entries and
    /// handles picking one.
    /// </summary>
    public class GuiElementListMenu : GuiElement
    {
        public string[] Values;
        public string[] Names;
        public GuiElementListMenu(ICoreClientAPI capi, string[] values, string[] names, ElementBounds bounds) : base(capi, bounds)
        {
            Values = values ?? Array.Empty<string>();
            Names = names ?? Values;
        }
    }
}
