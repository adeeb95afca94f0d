// Stand-in of the game's type Vintagestory.API.Common.EnumItemStorageFlags: where an item may be stored.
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
    /// <summary>
    /// Each member is one bit, doubling from 1 to 1048576, so members combine with bitwise OR.
    /// </summary>
    [Flags]
    public enum EnumItemStorageFlags
    {
        General = 1,
        Backpack = 2,
        Metallurgy = 4,
        Jewellery = 8,
        Alchemy = 16,
        Agriculture = 32,
        Currency = 64,
        Outfit = 128,
        Offhand = 256,
        Arrow = 512,
        Skill = 1024,
        Custom1 = 2048,
        Custom2 = 4096,
        Custom3 = 8192,
        Custom4 = 16384,
        Custom5 = 32768,
        Custom6 = 65536,
        Custom7 = 131072,
        Custom8 = 262144,
        Custom9 = 524288,
        Custom10 = 1048576,
    }
}
