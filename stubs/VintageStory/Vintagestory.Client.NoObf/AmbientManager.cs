// Stand-in of the game's type Vintagestory.Client.NoObf.AmbientManager: the client's ambient manager: keeps the modifiers; the stand-in renders no fog.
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
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class AmbientManager : IAmbientManager
    {
        public Vintagestory.API.Datastructures.OrderedDictionary<string, AmbientModifier> CurrentModifiers { get; } = new Vintagestory.API.Datastructures.OrderedDictionary<string, AmbientModifier>();
    }
}
