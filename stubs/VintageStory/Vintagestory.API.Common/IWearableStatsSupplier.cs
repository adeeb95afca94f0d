// Stand-in of the game's type Vintagestory.API.Common.IWearableStatsSupplier: what a wearable item tells of itself: its dress type and whether it is armor.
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
    public interface IWearableStatsSupplier
    {
        EnumCharacterDressType GetDressType(ItemSlot slot);
        bool IsArmorType(ItemSlot slot);
        /// <summary>The armor values of the worn item; null for clothing.</summary>
        ProtectionModifiers GetProtectionModifiers(ItemSlot slot) => null;
    }
}
