// Stand-in of the game's type Vintagestory.API.Common.IAssetManager: the loaded assets of every part.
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

namespace Vintagestory.API.Common
{
    public interface IAssetManager
    {
        List<IAsset> GetMany(string pathBegins, string domain = null, bool loadAsset = true);
        /// <summary>
        /// The logger goes unused here and an asset that fails to parse throws, while the game logs
        /// such a failure and leaves that asset out.
        /// </summary>
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null) => GetMany(pathBegins, domain).ToDictionary(a => a.Location, a => a.ToObject<T>());
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain, bool unused) => GetMany(pathBegins, domain).ToDictionary(a => a.Location, a => a.ToObject<T>());
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
        IAsset TryGet(string location, bool loadAsset = true) => TryGet(new AssetLocation(location), loadAsset);
        IAsset Get(AssetLocation location);
        IAsset Get(string location) => Get(new AssetLocation(location));
        T Get<T>(AssetLocation location) => Get(location).ToObject<T>();
        bool Exists(AssetLocation location);
        Dictionary<AssetLocation, IAsset> AllAssets { get; }
    }
}
