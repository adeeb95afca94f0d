// Stand-in of the game's type Vintagestory.API.Server.IServerPlayerData: the server's saved data of a player.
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
    public interface IServerPlayerData
    {
        string PlayerUID { get; }
        string RoleCode { get; set; }
        string LastKnownPlayername { get; }
        Dictionary<string, string> CustomPlayerData { get; }
        int ExtraLandClaimAllowance { get; set; }
        int ExtraLandClaimAreas { get; set; }
        HashSet<string> PermaPrivileges { get; }
        Dictionary<int, PlayerGroupMembership> PlayerGroupMemberships { get; }
    }
}
