// Stand-in of the game's type Vintagestory.API.Common.SoundAttributes: a sound with its playback settings.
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
    public struct SoundAttributes
    {
        public AssetLocation Location;
        public float Range;
        public NatFloat Volume;
        public NatFloat Pitch;
        public EnumSoundType Type;
        public bool RandomizePitch;
        public SoundAttributes(AssetLocation location, bool randomizePitch = true) { Location = location; RandomizePitch = randomizePitch; Range = 32; Volume = 1; }
        public static implicit operator SoundAttributes(AssetLocation location) => new SoundAttributes(location);
    }
}
