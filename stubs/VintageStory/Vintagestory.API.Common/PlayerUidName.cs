// Stand-in of the game's type Vintagestory.API.Common.PlayerUidName: a player's uid with their name, as a players argument gives them.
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

namespace Vintagestory.API.Common
{
    public class PlayerUidName
    {
        public string Uid;
        public string Name;
        public PlayerUidName() { }
        public PlayerUidName(string uid, string name) { Uid = uid; Name = name; }
    }
}
