// Stand-in of the game's type Vintagestory.API.Common.EnumCharacterDressType: the character slot a piece of clothing or armor is worn in.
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
    public enum EnumCharacterDressType
    {
        Unknown = -1,
        Head = 0,
        Shoulder = 1,
        UpperBody = 2,
        UpperBodyOver = 3,
        LowerBody = 4,
        Foot = 5,
        Hand = 6,
        Neck = 7,
        Emblem = 8,
        Face = 9,
        Arm = 10,
        Waist = 11,
        ArmorHead = 12,
        ArmorBody = 13,
        ArmorLegs = 14
    }
}
