// Stand-in of the game's type Vintagestory.Server.ServerCoreAPI: the server side's mod API.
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
    public class ServerCoreAPI : Vintagestory.Common.CoreAPIBase, ICoreServerAPI, IServerAPI, IPlayerDataManager, IPermissionManager, IGroupManager, IWorldManagerAPI
    {
        public ServerMain Main;
        public ServerNetworkAPI NetworkNative;
        public override EnumAppSide Side => EnumAppSide.Server;
        public override INetworkAPI Network => NetworkNative;
        IServerNetworkAPI ICoreServerAPI.Network => NetworkNative;
        IServerWorldAccessor ICoreServerAPI.World => Main;
        IServerEventAPI ICoreServerAPI.Event => (ServerEventManager)EventNative;
        public IServerAPI Server => this;
        public IWorldManagerAPI WorldManager => this;
        public IPlayerDataManager PlayerData => this;
        public IPermissionManager Permissions => this;
        public IGroupManager Groups => this;
        public void SendMessage(IPlayer player, int groupId, string message, EnumChatType chatType, string data = null) => ((IServerPlayer)player).SendMessage(groupId, message, chatType, data);
        public void SendMessageToGroup(int groupId, string message, EnumChatType chatType, string data = null) { foreach (var p in Main.Players) p.SendMessage(groupId, message, chatType, data); }
        public void BroadcastMessageToAllGroups(string message, EnumChatType chatType, string data = null) => SendMessageToGroup(GlobalConstants.AllChatGroups, message, chatType, data);
        public void SendIngameError(IServerPlayer plr, string errorCode, string text = null, params object[] langparams) => plr.SendIngameError(errorCode, text, langparams);
        // IServerAPI
        public IServerPlayer[] Players => Main.Players.ToArray();
        /// <summary>
        /// Always true here; the game gives false for a singleplayer world's built-in server.
        /// </summary>
        public bool IsDedicated => true;
        /// <summary>
        /// Here this is just the uptime; the game counts the world's playtime over all its
        /// sessions, kept in the save.
        /// </summary>
        public long TotalWorldPlaytime => Main.ElapsedMilliseconds / 1000;
        public int ServerUptimeSeconds => (int)(Main.ElapsedMilliseconds / 1000);
        public EnumServerRunPhase CurrentRunPhase { get; set; } = EnumServerRunPhase.Initialization;
        // IPlayerDataManager
        public Dictionary<string, IServerPlayerData> PlayerDataByUid => Main.KnownPlayerData.ToDictionary(p => p.Key, p => (IServerPlayerData)p.Value);
        public IServerPlayerData GetPlayerDataByUid(string playerUid) => PlayerDataByUid.TryGetValue(playerUid ?? "", out var d) ? d : null;
        public IServerPlayerData GetPlayerDataByLastKnownName(string playerName) => PlayerDataByUid.Values.FirstOrDefault(d => string.Equals(d.LastKnownPlayername, playerName, StringComparison.OrdinalIgnoreCase));
        // IPermissionManager
        public IPlayerRole GetRole(string code) => Main.Roles.TryGetValue(code ?? "", out var r) ? r : null;
        public void SetRole(IServerPlayer player, string roleCode) { player.Role = GetRole(roleCode); ((ServerPlayer)player).ServerDataNative.RoleCode = roleCode; }
        // IGroupManager
        public Dictionary<int, PlayerGroup> PlayerGroupsById { get; } = new Dictionary<int, PlayerGroup>();
        public PlayerGroup GetPlayerGroupByName(string name) => PlayerGroupsById.Values.FirstOrDefault(g => g.Name == name);
        // IWorldManagerAPI
        public Dictionary<long, IMapChunk> AllLoadedMapchunks => Main.AllLoadedMapchunks;
        public IMapChunk GetMapChunk(int chunkX, int chunkZ) => Main.GetMapChunk(chunkX, chunkZ);
        public int[] DefaultSpawnPosition => new[] { (int)Main.DefaultSpawnPosition.X, (int)Main.DefaultSpawnPosition.Y, (int)Main.DefaultSpawnPosition.Z };
        public int MapSizeX => Main.MapSizeX; public int MapSizeY => Main.MapSizeY; public int MapSizeZ => Main.MapSizeZ;
        public ISaveGame SaveGame => Main.SaveGameNative;
        /// <summary>Loads an unloaded column back (its entities come back, its load event fires), then calls the caller's handler.</summary>
        public void LoadChunkColumnPriority(int chunkX, int chunkZ, ChunkLoadOptions options = null)
        {
            long column = Main.WorldMap.MapChunkIndex2D(chunkX, chunkZ);
            // Here the column loads at once on the calling thread; the game queues it for its
            // chunk thread and runs OnLoaded only after it is loaded.
            if (Main.WorldMap.UnloadedColumns.Contains(column)) Main.LoadColumn(column);
            options?.OnLoaded?.Invoke();
        }
    }
}
