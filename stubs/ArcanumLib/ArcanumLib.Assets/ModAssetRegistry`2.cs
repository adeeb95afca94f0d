// Stand-in of the maker's type ArcanumLib.Assets.ModAssetRegistry<TKey, TValue>: the assets under a path, keyed, merged, validated.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace ArcanumLib.Assets
{
    public class ModAssetRegistry<TKey, TValue>
    {
        private readonly Dictionary<TKey, ModAsset<TValue>> entries;
        public IReadOnlyDictionary<TKey, ModAsset<TValue>> Entries => entries;

        private ModAssetRegistry(IEqualityComparer<TKey> comparer)
        {
            entries = new Dictionary<TKey, ModAsset<TValue>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public ModAssetRegistry(ICoreAPI api, string pathBegins, Func<ModAsset<TValue>, TKey> keySelector,
            MergeStrategy strategy = MergeStrategy.Override, IEqualityComparer<TKey> comparer = null, string domain = null,
            Func<ModAsset<TValue>, bool> validate = null, Action<ModAsset<TValue>, Exception> onInvalid = null)
            : this(comparer)
        {
            foreach (var asset in ModAssetLoader.LoadAll<TValue>(api, pathBegins, domain))
                Add(asset, keySelector, strategy, validate, onInvalid);
        }

        /// <summary>
        /// As the other constructor; onReplaced is told of each entry a later asset replaced,
        /// onLoaded of each entry kept, and logSummary writes the count to the log.
        /// </summary>
        public ModAssetRegistry(ICoreAPI api, string pathBegins, Func<ModAsset<TValue>, TKey> keySelector,
            MergeStrategy strategy, IEqualityComparer<TKey> comparer, string domain,
            Func<ModAsset<TValue>, bool> validate, Action<ModAsset<TValue>, Exception> onInvalid,
            Action<TKey, ModAsset<TValue>> onReplaced, Action<TKey, ModAsset<TValue>> onLoaded, bool logSummary)
            : this(comparer)
        {
            foreach (var asset in ModAssetLoader.LoadAll<TValue>(api, pathBegins, domain))
            {
                TKey key = default;
                bool had = false;
                try { if (asset != null && asset.Value != null) { key = keySelector(asset); had = key != null && entries.ContainsKey(key); } } catch { }
                ModAsset<TValue> before = had ? entries[key] : null;
                Add(asset, keySelector, strategy, validate, onInvalid);
                if (had && onReplaced != null && !ReferenceEquals(entries[key], before)) onReplaced(key, before);
            }
            if (onLoaded != null) foreach (var kv in entries) onLoaded(kv.Key, kv.Value);
            if (logSummary) api?.Logger?.Notification("[ModAssetRegistry] {0}: {1} entries", pathBegins, entries.Count);
        }

        /// <summary>The loaded values by key.</summary>
        public IReadOnlyDictionary<TKey, TValue> Values => entries.ToDictionary(kv => kv.Key, kv => kv.Value.Value, entries.Comparer);

        /// <summary>The asset location the entry came from, or null.</summary>
        public AssetLocation GetLocation(TKey key) => key != null && entries.TryGetValue(key, out var a) ? a.Location : null;

        public static ModAssetRegistry<TKey, TValue> FromChildren<TWrapper>(ICoreAPI api, string pathBegins,
            Func<TWrapper, IEnumerable<TValue>> childrenSelector, Func<ModAsset<TValue>, TKey> keySelector,
            MergeStrategy strategy = MergeStrategy.Override, IEqualityComparer<TKey> comparer = null, string domain = null,
            Func<ModAsset<TValue>, bool> validate = null, Action<ModAsset<TValue>, Exception> onInvalid = null)
        {
            var reg = new ModAssetRegistry<TKey, TValue>(comparer);
            foreach (var file in ModAssetLoader.LoadAll<TWrapper>(api, pathBegins, domain))
            {
                if (file.Value == null) continue;
                foreach (var child in childrenSelector(file.Value) ?? Array.Empty<TValue>())
                {
                    if (child == null) continue;
                    reg.Add(new ModAsset<TValue> { Value = child, Location = file.Location, SourceModId = file.SourceModId },
                        keySelector, strategy, validate, onInvalid);
                }
            }
            return reg;
        }

        private void Add(ModAsset<TValue> asset, Func<ModAsset<TValue>, TKey> keySelector, MergeStrategy strategy,
            Func<ModAsset<TValue>, bool> validate, Action<ModAsset<TValue>, Exception> onInvalid)
        {
            if (asset == null || asset.Value == null) return;
            try
            {
                if (validate != null && !validate(asset)) { onInvalid?.Invoke(asset, null); return; }
                TKey key = keySelector(asset);
                if (key == null) return;
                if (strategy == MergeStrategy.ServerFirst && entries.ContainsKey(key)) return;
                entries[key] = asset;
            }
            catch (Exception ex)
            {
                onInvalid?.Invoke(asset, ex);
            }
        }
    }
}
