// Stand-in of the maker's library type ArcanumLib.Actions.ActionDescriptor: declared from its callers (kind, arity and base types they show); members come with the part issues.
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

namespace ArcanumLib.Actions
{
    public class ActionDescriptor
    {
        public string Id;
        public string[] Args;
    }
}
