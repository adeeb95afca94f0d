// Stand-in of the game's type Vintagestory.Server.ServerPlayer: a player on the server; what it is sent goes to its client.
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

namespace Vintagestory.Server
{
    public class ServerPlayer : Vintagestory.Common.PlayerBase, IServerPlayer
    {
        public ServerPlayer() { }
        public ServerPlayer(ServerMain server, ServerWorldPlayerData worldData) { Server = server; }
        public ServerMain Server;
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        public string IpAddress => "127.0.0.1";
        public string LanguageCode => "en";
        public ServerPlayerData ServerDataNative;
        public IServerPlayerData ServerData => ServerDataNative;
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null) => Server.SendToClient(this, groupId, message, chatType, data);
        public void SendIngameError(string code, string message = null, params object[] langparams) => Server.SendIngameErrorToClient(this, code, message ?? Lang.Get("ingameerror-" + code, langparams));
        public void Disconnect(string message = null) => Server.Disconnect(this, message);
        /// <summary>Sends the player's data that his client keeps, his groups, again.</summary>
        public void BroadcastPlayerData(bool sendInventory = false) => Server.SetGroups(this);
        // The player's mod data is kept in its world data, saved with the world.
        public void SetModdata(string key, byte[] data) { var wd = (ServerWorldPlayerData)WorldDataNative; if (data == null) wd.RemoveModdata(key); else wd.SetModdata(key, data); }
        public byte[] GetModdata(string key) => ((ServerWorldPlayerData)WorldDataNative).GetModdata(key);
    }
}
