// Stand-in of the game's type Vintagestory.GameContent.WorldMapManager: the world map mod system: it keeps the registered map layers, made on each side at start.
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

namespace Vintagestory.GameContent
{
    public class WorldMapManager : ModSystem, IWorldMapManager
    {
        readonly Dictionary<string, (Type type, double pos)> layerTypes = new Dictionary<string, (Type, double)>();
        public List<MapLayer> MapLayers = new List<MapLayer>();
        public bool IsOpened { get; set; }
        public ICoreAPI Api;
        public override bool ShouldLoad(EnumAppSide forSide) => true;
        public override double ExecuteOrder() => 0;
        public override void Start(ICoreAPI api)
        {
            Api = api;
            RegisterMapLayer<ChunkMapLayer>("chunks", 0);
        }
        public void RegisterMapLayer<T>(string code, double position) where T : MapLayer => layerTypes[code] = (typeof(T), position);
        /// <summary>Creates the registered layers, as the game does when the world is ready.</summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            foreach (var l in MapLayers) l.Dispose();
            MapLayers.Clear();
            foreach (var (type, _) in layerTypes.Values.OrderBy(v => v.pos))
                MapLayers.Add((MapLayer)Activator.CreateInstance(type, api, this));
        }
        public override void Dispose() { foreach (var l in MapLayers) l.Dispose(); MapLayers.Clear(); }
    }
}
