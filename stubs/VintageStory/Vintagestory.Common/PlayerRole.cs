// Stand-in of the game's type Vintagestory.Common.PlayerRole: a role with its privileges.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// A role's code, name, level, privilege list, claim limit and color, all plain settable
    /// values.
    /// </summary>
    public class PlayerRole : IPlayerRole
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public int PrivilegeLevel { get; set; }
        public List<string> Privileges { get; set; } = new List<string>();
        public int LandClaimMaxAreas { get; set; } = 3;
        public System.Drawing.Color Color { get; set; } = System.Drawing.Color.White;
    }
}
