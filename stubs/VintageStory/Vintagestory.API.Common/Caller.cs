// Stand-in of the game's type Vintagestory.API.Common.Caller: who runs a chat command.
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

namespace Vintagestory.API.Common
{
    public class Caller
    {
        public EnumCallerType Type;
        public IPlayer Player;
        public Entity Entity;
        public int FromChatGroupId;
        public string[] CallerPrivileges;
        public string CallerRole;
        public Vec3d Pos;
        public bool HasPrivilege(string privilege) => Player?.HasPrivilege(privilege) ?? (CallerPrivileges == null || CallerPrivileges.Contains(privilege) || CallerPrivileges.Contains("*"));
        public string GetName() => Player?.PlayerName ?? Type.ToString();
    }
}
