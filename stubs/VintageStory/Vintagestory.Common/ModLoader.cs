// Stand-in of the game's type Vintagestory.Common.ModLoader: the loaded mods and mod systems of one side.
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
    /// Lookups take the first list match; GetModSystem with isRequired false takes only the exact
    /// type, otherwise subclasses too.
    /// </summary>
    public class ModLoader : IModLoader
    {
        public readonly List<Mod> ModList = new List<Mod>();
        public readonly List<ModSystem> SystemList = new List<ModSystem>();
        public IEnumerable<Mod> Mods => ModList;
        public IEnumerable<ModSystem> Systems => SystemList;
        public T GetModSystem<T>(bool isRequired = true) where T : ModSystem
            => (T)SystemList.FirstOrDefault(s => isRequired ? s is T : s.GetType() == typeof(T));
        public ModSystem GetModSystem(string fullName) => SystemList.FirstOrDefault(s => s.GetType().FullName == fullName);
        public Mod GetMod(string modID) => ModList.FirstOrDefault(m => m.Info.ModID == modID);
        public bool IsModEnabled(string modID) => GetMod(modID) != null;
    }
}
