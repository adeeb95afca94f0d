// Stand-in of the game's type Vintagestory.API.Server.ISaveGame: the save game's mod data.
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

namespace Vintagestory.API.Server
{
    public interface ISaveGame
    {
        string WorldName { get; }
        string SavegameIdentifier { get; }
        int Seed { get; }
        void StoreData(string name, byte[] value);
        byte[] GetData(string name);
        void StoreData<T>(string name, T data) => StoreData(name, SerializerUtil.Serialize(data));
        T GetData<T>(string name, T defaultValue = default) { var d = GetData(name); return d == null ? defaultValue : SerializerUtil.Deserialize<T>(d); }
    }
}
