// Stand-in of the game's type Vintagestory.API.Server.IServerPlayer: a player on the server.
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
    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        string IpAddress { get; }
        string LanguageCode { get; }
        int Ping => 0;
        IServerPlayerData ServerData { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
        void SendIngameError(string code, string message = null, params object[] langparams);
        void SendLocalisedMessage(int groupId, string message, params object[] args) => SendMessage(groupId, Lang.Get(message, args), EnumChatType.Notification);
        void Disconnect(string message = null);
        void SetModdata(string key, byte[] data);
        byte[] GetModdata(string key);
        void RemoveModdata(string key) => SetModdata(key, null);
        void SetRole(string roleCode) { }
        void BroadcastPlayerData(bool sendInventory = false) { }
        void MarkInventoryDirty() { }
        /// <summary>Sets the player's own spawn point (kept in the player's world data); Clear drops it.</summary>
        void SetSpawnPosition(PlayerSpawnPos pos) { if (WorldData is Vintagestory.Common.PlayerWorldData d) d.SpawnPosition = pos; }
        void ClearSpawnPosition() => SetSpawnPosition(null);
        /// <summary>The player's own spawn point as an entity position, or null when none is set; consumeSpawn takes one of its uses, if counted (the last drops it).</summary>
        FuzzyEntityPos GetSpawnPosition(bool consumeSpawn)
        {
            PlayerSpawnPos sp = (WorldData as Vintagestory.Common.PlayerWorldData)?.SpawnPosition;
            if (sp == null) return null;
            var pos = new FuzzyEntityPos(sp.x + 0.5, sp.y, sp.z + 0.5) { Yaw = sp.yaw ?? 0, Pitch = sp.pitch ?? 0, UsesLeft = sp.RemainingUses };
            if (consumeSpawn && sp.RemainingUses > 0 && --sp.RemainingUses == 0) ClearSpawnPosition();
            return pos;
        }
    }
}
