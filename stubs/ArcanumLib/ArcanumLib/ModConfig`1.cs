// Stand-in of the maker's library type ArcanumLib.ModConfig: a mod's JSON config file in the game's mod config folder, with defaults for what the file lacks.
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

namespace ArcanumLib
{
    public class ModConfig<T> where T : class, new()
    {
        readonly ICoreAPI api;
        public string FileName { get; }
        public T Current { get; private set; } = new T();
        public ModConfig(ICoreAPI api, string fileName) { this.api = api; FileName = fileName; }
        /// <summary>Reads the file; a missing or unreadable file leaves the defaults.</summary>
        public T Load()
        {
            try { Current = api.LoadModConfig<T>(FileName) ?? new T(); }
            catch (Exception e)
            {
                api.Logger.Error("[{0}] config {1} could not be read, using defaults: {2}", api.Side, FileName, e.Message);
                Current = new T();
            }
            return Current;
        }
        public void Save() => api.StoreModConfig(Current, FileName);
        public T Reload() => Load();
    }
}
