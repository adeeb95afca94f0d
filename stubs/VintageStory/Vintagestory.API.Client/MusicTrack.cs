// Stand-in of the game's type Vintagestory.API.Client.MusicTrack: a music track the client's music engine plays; audio is a no-op here, the track records that it was started and stopped.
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

namespace Vintagestory.API.Client
{
    public class MusicTrack
    {
        public AssetLocation Location;
        public ILoadedSound Sound;
        public bool IsActive { get; set; } = true;
        public virtual void Stop() { IsActive = false; Sound?.Stop(); }
    }
}
