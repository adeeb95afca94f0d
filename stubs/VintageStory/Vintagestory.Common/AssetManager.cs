// Stand-in of the game's type Vintagestory.Common.AssetManager: the engine's asset store: every file under each part's assets/<domain>/ folder.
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

namespace Vintagestory.Common
{
    public class AssetManager : IAssetManager
    {
        public Dictionary<AssetLocation, IAsset> AllAssets { get; } = new Dictionary<AssetLocation, IAsset>();
        public void AddFolder(string assetsFolder)
        {
            if (!Directory.Exists(assetsFolder)) return;
            var origin = new FolderOrigin(assetsFolder);
            foreach (var domainDir in Directory.GetDirectories(assetsFolder))
            {
                string domain = Path.GetFileName(domainDir).ToLowerInvariant();
                foreach (var file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(domainDir, file).Replace('\\', '/').ToLowerInvariant();
                    var loc = new AssetLocation(domain, rel);
                    AllAssets[loc] = new Asset(File.ReadAllBytes(file), loc, origin) { FilePath = file };
                }
            }
        }
        /// <summary>
        /// The loadAsset argument is ignored because AddFolder has already read every asset's
        /// bytes. The game can return unloaded assets when it is false.
        /// </summary>
        public List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true)
            => AllAssets.Values.Where(a => a.Location.Path.StartsWith(pathBegins.ToLowerInvariant()) && (domain == null || a.Location.Domain == domain)).OrderBy(a => a.Location.ToString()).ToList();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IAsset TryGet(AssetLocation Location, bool loadAsset = true) => Location != null && AllAssets.TryGetValue(new AssetLocation(Location.Domain, Location.Path.ToLowerInvariant()), out var a) ? a : null;
        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new Exception("Asset " + location + " not found");
        public bool Exists(AssetLocation location) => TryGet(location) != null;
    }
}
