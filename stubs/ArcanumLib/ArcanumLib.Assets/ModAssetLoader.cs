// Stand-in of the maker's type ArcanumLib.Assets.ModAssetLoader: reads every JSON asset under a path of every mod (or one domain) into objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace ArcanumLib.Assets
{
    public static class ModAssetLoader
    {
        public static List<ModAsset<T>> LoadAll<T>(ICoreAPI api, string pathBegins, string domain = null)
        {
            var list = new List<ModAsset<T>>();
            if (api?.Assets == null) return list;
            foreach (var asset in api.Assets.GetMany(pathBegins, domain).OrderBy(a => a.Location.ToString(), StringComparer.Ordinal))
            {
                if (!asset.Location.Path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    list.Add(new ModAsset<T> { Value = asset.ToObject<T>(), Location = asset.Location, SourceModId = asset.Location.Domain });
                }
                catch (Exception ex)
                {
                    api.Logger?.Warning("[ModAssetLoader] Failed to read {0}: {1}", asset.Location, ex.Message);
                }
            }
            return list;
        }

        /// <summary>Each file holds an object of key → T; all files are merged into one dictionary.</summary>
        public static IReadOnlyDictionary<string, T> LoadFlatDictionary<T>(ICoreAPI api, string pathBegins, MergeStrategy strategy = MergeStrategy.Override, string domain = null)
        {
            var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in LoadAll<Dictionary<string, JToken>>(api, pathBegins, domain))
            {
                if (file.Value == null) continue;
                foreach (var kv in file.Value)
                {
                    if (strategy == MergeStrategy.ServerFirst && result.ContainsKey(kv.Key)) continue;
                    result[kv.Key] = kv.Value.ToObject<T>();
                }
            }
            return result;
        }
    }
}
