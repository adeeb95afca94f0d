// Stand-in of the maker's library type ArcanumLib.Gui.Controls.CustomTabEntry: one line of a custom tab section (name, description, highlighted or not).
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

namespace ArcanumLib.Gui.Controls
{
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class CustomTabEntry
    {
        public string nameKey;
        public string descKey;
        public bool isActive;
    }
}
