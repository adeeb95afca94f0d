// Stand-in of the game's type Vintagestory.API.Common.LandClaim: a claimed area.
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
    public class LandClaim
    {
        public List<Cuboidi> Areas = new List<Cuboidi>();
        public string OwnedByPlayerUid;
        public string LastKnownOwnerName;
        public string Description;
        public int ProtectionLevel;
        public Dictionary<string, EnumBlockAccessFlags> PermittedPlayerUids = new Dictionary<string, EnumBlockAccessFlags>();
        public Dictionary<string, string> PermittedPlayerLastKnownPlayerName = new Dictionary<string, string>();
        public bool AllowUseEveryone;
        public bool AllowTraverseEveryone;
        public bool PositionInside(BlockPos pos) => Areas.Any(a => a.Contains(pos));
        public bool PositionInside(Vec3d pos) => Areas.Any(a => a.Contains(pos.AsBlockPos));
    }
}
