// Stand-in of the maker's library type ArcanumLib.Gui.Controls.CustomTabSection: one titled section of a custom tab.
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
    public class CustomTabSection
    {
        public string titleKey;
        public string introKey;
        public List<CustomTabEntry> entries = new List<CustomTabEntry>();
    }
}
