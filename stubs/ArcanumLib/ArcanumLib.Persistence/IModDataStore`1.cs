// Stand-in of the maker's library type ArcanumLib.Persistence.IModDataStore: one piece of a mod's data kept in the world's save game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Persistence
{
    public interface IModDataStore<T> where T : class, new()
    {
        T Data { get; }
        bool IsDirty { get; }
        void Load();
        void MarkDirty();
        void Save();
    }
}
