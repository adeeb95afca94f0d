// Stand-in of the game's type Vintagestory.API.Server.IGroupManager: the server's chat groups.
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

namespace Vintagestory.API.Server
{
    public interface IGroupManager
    {
        Dictionary<int, PlayerGroup> PlayerGroupsById { get; }
        PlayerGroup GetPlayerGroupByName(string name);
    }
}
