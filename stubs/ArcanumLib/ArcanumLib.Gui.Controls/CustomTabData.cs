// Stand-in of the maker's library type ArcanumLib.Gui.Controls.CustomTabData: the content of a custom tab of an entity dialog: named sections of entries.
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
    public class CustomTabData
    {
        public string tabNameKey;
        public string decorPrefix;
        public List<CustomTabSection> sections = new List<CustomTabSection>();
    }
}
