// Stand-in of the game's type Vintagestory.GameContent.EntityVariables: the dialogue variables of one scope (global, one player, one entity).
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

namespace Vintagestory.GameContent
{
    [ProtoBuf.ProtoContract]
    public class EntityVariables
    {
        [ProtoBuf.ProtoMember(1)]
        public Dictionary<string, string> Variables = new Dictionary<string, string>();

        public string this[string key]
        {
            get => Variables.TryGetValue(key, out var v) ? v : null;
            set => Variables[key] = value;
        }
    }
}
