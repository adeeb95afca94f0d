// Stand-in of the game's type Vintagestory.API.Server.IPlayerDataManager: the server's known players.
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
    public interface IPlayerDataManager
    {
        Dictionary<string, IServerPlayerData> PlayerDataByUid { get; }
        IServerPlayerData GetPlayerDataByUid(string playerUid);
        IServerPlayerData GetPlayerDataByLastKnownName(string playerName);
    }
}
