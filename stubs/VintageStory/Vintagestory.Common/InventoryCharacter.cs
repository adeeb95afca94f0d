// Stand-in of the game's type Vintagestory.Common.InventoryCharacter: the worn-gear inventory: one slot per clothes category, each taking only garments of its category.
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

namespace Vintagestory.Common
{
    public class InventoryCharacter : InventoryBasePlayer
    {
        public static readonly string[] Categories = { "head", "face", "neck", "shoulder", "upperbody", "upperbodyover", "hand", "waist", "lowerbody", "foot", "arm", "emblem" };
        public InventoryCharacter(string className, string playerUid, ICoreAPI api)
            : base(Categories.Length, className, playerUid, api, (id, self) => new ItemSlotCharacter(Categories[id], self)) { }
    }
}
