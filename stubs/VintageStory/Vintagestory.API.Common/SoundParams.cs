// Stand-in of the game's type Vintagestory.API.Common.SoundParams: the settings of a sound to load.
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

namespace Vintagestory.API.Common
{
    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public float LowPassFilter = 1;
        public float ReferenceDistance = 3;
        public bool DisposeOnFinish = true;
        public Vec3f Position;
        public bool RelativePosition;
        public float Pitch = 1f;
        public float Volume = 1f;
        public float Range = 32f;
        public EnumSoundType SoundType;
        public SoundParams() { }
        public SoundParams(AssetLocation location) { Location = location; }
    }
}
