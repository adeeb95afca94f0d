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
        public List<TreeModifiedListener> OnModified = new List<TreeModifiedListener>();
        /// <summary>Calls the listeners of the path (and those of no path).</summary>
        public void MarkPathDirty(string path) { foreach (var l in OnModified.ToArray()) if (l.path == null || path == null || l.path == path) l.listener?.Invoke(); }
        public void MarkAllDirty() => MarkPathDirty(null);
        public void RegisterModifiedListener(string path, Action listener) => OnModified.Add(new TreeModifiedListener { path = path, listener = listener });
        public void UnregisterListener(Action listener) => OnModified.RemoveAll(l => l.listener == listener);
    }
}
