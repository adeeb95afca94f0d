// Stand-in of the game's type Vintagestory.API.Server.IPermissionManager: the server's roles.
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
    public interface IPermissionManager
    {
        IPlayerRole GetRole(string code);
        void SetRole(IServerPlayer player, string roleCode);
        /// <summary>
        /// Both do nothing here; the game grants or revokes the privilege.
        /// </summary>
        void GrantPrivilege(string playerUid, string code, bool permanent = false) { }
        void RevokePrivilege(string playerUid, string code, bool permanent = false) { }
    }
}
