// Stand-in of the maker's library type ArcanumLib.Items.ItemModeConfig: where an item stack keeps its modes and active mode, and how mode names are shown.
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

namespace ArcanumLib.Items
{
    public class ItemModeConfig
    {
        /// <summary>Attribute holding the mode ids (string array, or tree array with "id").</summary>
        public string ModesAttributeKey = "arcanumlib:modes";
        /// <summary>Attribute holding the index of the active mode.</summary>
        public string ModeIndexAttributeKey = "arcanumlib:mode";
        /// <summary>Display name of a mode name; null shows the name as it is.</summary>
        public Func<string, string> NameResolver;
    }
}
