// Stand-in of the game's type Vintagestory.API.Common.IPlayerRole: a player's role.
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
    public interface IPlayerRole
    {
        string Code { get; }
        string Name { get; }
        int PrivilegeLevel { get; }
        List<string> Privileges { get; }
        /// <summary>
        /// These values are fixed here, while the game takes them for each role from the server's
        /// role config.
        /// </summary>
        int LandClaimMaxAreas => 3;
        System.Drawing.Color Color => System.Drawing.Color.White;
    }
}
