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
        /// <summary>The paths marked dirty since the server last sent them to the client (all of the tree: allDirty).</summary>
        internal readonly HashSet<string> dirtyPaths = new HashSet<string>();
        internal bool allDirty;
        /// <summary>Marks the path to be sent to the client on the next server tick, and calls the listeners of the path (and those of no path).</summary>
        public void MarkPathDirty(string path)
        {
            if (path == null) allDirty = true; else dirtyPaths.Add(path);
            foreach (var l in OnModified.ToArray()) if (l.path == null || path == null || l.path == path) l.listener?.Invoke();
        }
        public void MarkAllDirty() => MarkPathDirty(null);
        // As the game's synced tree: a value set at a key goes to the client on the next server tick.
        public override void SetInt(string key, int value) { base.SetInt(key, value); dirtyPaths.Add(key); }
        public override void SetLong(string key, long value) { base.SetLong(key, value); dirtyPaths.Add(key); }
        public override void SetFloat(string key, float value) { base.SetFloat(key, value); dirtyPaths.Add(key); }
        public override void SetDouble(string key, double value) { base.SetDouble(key, value); dirtyPaths.Add(key); }
        public override void SetBool(string key, bool value) { base.SetBool(key, value); dirtyPaths.Add(key); }
        public override void SetString(string key, string value) { base.SetString(key, value); dirtyPaths.Add(key); }
        public void RegisterModifiedListener(string path, Action listener) => OnModified.Add(new TreeModifiedListener { path = path, listener = listener });
        public void UnregisterListener(Action listener) => OnModified.RemoveAll(l => l.listener == listener);

        /// <summary>
        /// Applies a change received from the server: data is the attribute's byte form (type id, then
        /// value) read into the attribute at the path, or null to delete it; then the listeners of the path fire.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void PartialUpdate(string path, byte[] data)
        {
            if (data == null) { DeleteAttributeByPath(path); MarkPathDirty(path); return; }
            var attr = GetAttributeByPath(path);
            if (attr == null)
            {
                attr = (IAttribute)Activator.CreateInstance(AttributeIdMapping[data[0]]);
                int i = path.LastIndexOf('/');
                ((ITreeAttribute)(i < 0 ? this : GetAttributeByPath(path.Substring(0, i))))[path.Substring(i + 1)] = attr;
            }
            using (var reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1))) attr.FromBytes(reader);
            MarkPathDirty(path);
        }
    }
}
