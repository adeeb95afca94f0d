// Stand-in of the game's type Vintagestory.Client.NoObf.ClientSettingsClass: one kind of the client's settings, kept in memory.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientSettingsClass<T> : ISettingsClass<T>
    {
        readonly Dictionary<string, T> values = new Dictionary<string, T>();
        public T this[string key] { get => values.TryGetValue(key, out var v) ? v : default; set => values[key] = value; }
        public bool Exists(string key) => values.ContainsKey(key);
        public T Get(string key, T defaultValue = default) => values.TryGetValue(key, out var v) ? v : defaultValue;
    }
}
