// Stand-in of the game's type Vintagestory.API.Client.ISettingsClass: one kind of client settings.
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

namespace Vintagestory.API.Client
{
    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        bool Exists(string key);
        T Get(string key, T defaultValue = default);
        void Set(string key, T value, bool shouldTriggerWatchers = true) => this[key] = value;
        /// <summary>
        /// Stores no watcher, so changes are never reported, unlike the game.
        /// </summary>
        void AddWatcher(string key, Action<T> onValueChanged) { }
    }
}
