// Stand-in of the game's type Vintagestory.API.Client.IClientWorldAccessor: the client's world.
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

namespace Vintagestory.API.Client
{
    public interface IClientWorldAccessor : IWorldAccessor
    {
        float[] BlockLightLevels => Enumerable.Range(0, 32).Select(i => i / 31f).ToArray();
        IClientPlayer Player { get; }
        /// <summary>Shakes the camera with the strength (the engine draws nothing here).</summary>
        void SetCameraShake(float strength) { }
        ILoadedSound LoadSound(SoundParams param) => new LoadedSound(param);
        ColorMapData GetColorMapData(Block block, int posX, int posY, int posZ) => new ColorMapData(0, 0, 128, 128, false);
        /// <summary>
        /// The color comes back untinted in every overload, unlike the game, which tints it by the
        /// climate and season maps.
        /// </summary>
        int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int rain, int temp, bool flipRb = true) => color;
        Dictionary<long, Entity> LoadedEntitiesClient => LoadedEntities;
        int ApplyColorMapOnRgba(string climateColorMap, string seasonColorMap, int color, int posX, int posY, int posZ, bool flipRb = true) => color;
        int ApplyColorMapOnRgba(ColorMap climateMap, ColorMap seasonMap, int color, int posX, int posY, int posZ, bool flipRb = false, bool frompremul = false) => color;
    }
}
