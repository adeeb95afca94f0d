// Stand-in of the game's type Vintagestory.API.Client.ISettings: the client's settings.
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
    public interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }
}
