// Stand-in of the game's type Vintagestory.API.Client.VtmlTagToken: one tag of a VTML text: its name, attributes and the text inside it.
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
        /// <summary>The text between the opening and the closing tag, tags inside it stripped.</summary>
        public string ContentText { get; set; } = "";
        public List<VtmlTagToken> ChildElements = new List<VtmlTagToken>();
    }
}
