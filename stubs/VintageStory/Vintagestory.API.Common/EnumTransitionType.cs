// Stand-in of the game's type Vintagestory.API.Common.EnumTransitionType: the kinds of item transition (perish, dry, ...).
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
    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden }
}
