// Stand-in of the maker's type ArcanumLib.Assets.ModAssetRegistry<TKey, TValue>: the assets under a path, keyed, merged, validated.
using System;
using System.Collections.Generic;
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
