// Stand-in of the game's type Vintagestory.API.Client.VtmlTagToken: a VTML tag read from the text: its name, attributes and children.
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
    public class VtmlTagToken
    {
        public string Name;
        public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public List<VtmlTagToken> ChildElements = new List<VtmlTagToken>();
    }
}
