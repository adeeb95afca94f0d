// Stand-in of the game's type Vintagestory.API.Util.RelaxedReadOnlyDictionary`2: a dictionary whose indexer gives the default value for a missing key.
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

namespace Vintagestory.API.Util
{
    public class RelaxedReadOnlyDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
    {
        readonly System.Collections.Generic.OrderedDictionary<TKey, TValue> inner;
        public RelaxedReadOnlyDictionary() { inner = new System.Collections.Generic.OrderedDictionary<TKey, TValue>(); }
        public RelaxedReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items) { inner = new System.Collections.Generic.OrderedDictionary<TKey, TValue>(items); }
        RelaxedReadOnlyDictionary(System.Collections.Generic.OrderedDictionary<TKey, TValue> wrapped, bool wrap) { inner = wrapped; }
        public static implicit operator RelaxedReadOnlyDictionary<TKey, TValue>(System.Collections.Generic.OrderedDictionary<TKey, TValue> d) => d == null ? null : new RelaxedReadOnlyDictionary<TKey, TValue>(d, true);

        public TValue this[TKey key]
        {
            get => key != null && inner.TryGetValue(key, out var v) ? v : default;
            set => inner[key] = value;
        }
        public ICollection<TKey> Keys => inner.Keys;
        public ICollection<TValue> Values => inner.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => inner.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => inner.Values;
        public int Count => inner.Count;
        public bool IsReadOnly => false;
        public void Add(TKey key, TValue value) => inner.Add(key, value);
        public void Add(KeyValuePair<TKey, TValue> item) => inner.Add(item.Key, item.Value);
        public void Clear() => inner.Clear();
        public bool Contains(KeyValuePair<TKey, TValue> item) => inner.TryGetValue(item.Key, out var v) && EqualityComparer<TValue>.Default.Equals(v, item.Value);
        public bool ContainsKey(TKey key) => inner.ContainsKey(key);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)inner).CopyTo(array, arrayIndex);
        public bool Remove(TKey key) => inner.Remove(key);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && inner.Remove(item.Key);
        public bool TryGetValue(TKey key, out TValue value) => inner.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => inner.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
