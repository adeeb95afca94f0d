// Stand-in of the game's type Vintagestory.API.Datastructures.SyncedTreeAttribute: an attribute tree whose changes are sent to clients.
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

namespace Vintagestory.API.Datastructures
{
    public class SyncedTreeAttribute : TreeAttribute
    {
        public event Action<string> OnModified;
        public void MarkPathDirty(string path) => OnModified?.Invoke(path);
        public void MarkAllDirty() => OnModified?.Invoke(null);
        public void RegisterModifiedListener(string path, Action listener) => OnModified += p => { if (p == null || p == path) listener(); };
    }
}
