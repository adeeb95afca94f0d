// Stand-in of the game's type Vintagestory.Common.Asset: one loaded asset file.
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
    public class Asset : IAsset
    {
        public AssetLocation Location { get; }
        public string Name => Path.GetFileName(Location.Path);
        public byte[] Data { get; set; }
        public IAssetOrigin Origin { get; set; }
        public bool IsPatched { get; set; }
        public string FilePath;
        public Asset(byte[] data, AssetLocation location, IAssetOrigin origin) { Data = data; Location = location; Origin = origin; }
        public string ToText() => System.Text.Encoding.UTF8.GetString(Data ?? Array.Empty<byte>()).TrimStart('\uFEFF');
        /// <summary>
        /// Uses plain Json.NET, whereas the game's version gives unprefixed asset codes in the text
        /// this asset's domain.
        /// </summary>
        public T ToObject<T>(Newtonsoft.Json.JsonSerializerSettings settings = null) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(ToText(), settings);
    }
}
