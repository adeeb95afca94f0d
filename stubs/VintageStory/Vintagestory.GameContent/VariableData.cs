// Stand-in of the game's type Vintagestory.GameContent.VariableData: all dialogue variables, sent whole to a client on the "variable" channel.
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
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class VariableData
    {
        public EntityVariables GlobalVariables = new EntityVariables();
        public Dictionary<string, EntityVariables> PlayerVariables = new Dictionary<string, EntityVariables>();
        public Dictionary<long, EntityVariables> EntityVariables = new Dictionary<long, EntityVariables>();
    }
}
