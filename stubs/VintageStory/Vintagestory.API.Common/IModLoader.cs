// Stand-in of the game's type Vintagestory.API.Common.IModLoader: the loaded mods.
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
    public interface IModLoader
    {
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        T GetModSystem<T>(bool isRequired = true) where T : ModSystem;
        ModSystem GetModSystem(string fullName);
        Mod GetMod(string modID);
        bool IsModEnabled(string modID);
        bool IsModSystemEnabled(string fullName) => GetModSystem(fullName) != null;
    }
}
