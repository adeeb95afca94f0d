// Stand-in of the game's type Vintagestory.Server.ServerPlayerData: the server's saved data of a player.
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

namespace Vintagestory.Server
{
    public class ServerPlayerData : IServerPlayerData
    {
        public string PlayerUID { get; set; }
        public string RoleCode { get; set; }
        public string LastKnownPlayername { get; set; }
        public Dictionary<string, string> CustomPlayerData { get; } = new Dictionary<string, string>();
        public int ExtraLandClaimAllowance { get; set; }
        public int ExtraLandClaimAreas { get; set; }
        public HashSet<string> PermaPrivileges { get; } = new HashSet<string>();
        /// <summary>The player's memberships of player groups, by group id.</summary>
        public Dictionary<int, PlayerGroupMembership> PlayerGroupMemberships { get; } = new Dictionary<int, PlayerGroupMembership>();
    }
}
