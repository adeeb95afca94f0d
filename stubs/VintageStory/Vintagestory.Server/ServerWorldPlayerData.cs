// Stand-in of the game's type Vintagestory.Server.ServerWorldPlayerData: a player's world data on the server, with its mod data (protobuf save form);
// the server player's world data (game mode and the rest come from PlayerWorldData; the saved uid is this field, set with the base's).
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

namespace Vintagestory.Server
{
    [ProtoBuf.ProtoContract]
    public class ServerWorldPlayerData : Vintagestory.Common.PlayerWorldData
    {
        [ProtoBuf.ProtoMember(1)] public new string PlayerUID;
        [ProtoBuf.ProtoMember(2)] public Dictionary<string, byte[]> ModData = new Dictionary<string, byte[]>();
        public byte[] GetModdata(string key) => ModData != null && ModData.TryGetValue(key, out var data) ? data : null;
        public void SetModdata(string key, byte[] data) { ModData ??= new Dictionary<string, byte[]>(); ModData[key] = data; }
        public void RemoveModdata(string key) => ModData?.Remove(key);
        public void BeforeSerialization() { }
    }
}
