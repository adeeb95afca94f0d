// Stand-in of the game's type Vintagestory.Server.ServerNetworkAPI: the server's network.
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
    public class ServerNetworkAPI : IServerNetworkAPI
    {
        readonly Vintagestory.Common.LocalConnection connection;
        public readonly Dictionary<string, Vintagestory.Common.NetworkChannel> Channels = new Dictionary<string, Vintagestory.Common.NetworkChannel>();
        public ServerNetworkAPI(Vintagestory.Common.LocalConnection connection) { this.connection = connection; }
        public void SendArbitraryPacket(Packet_Server packet, params IServerPlayer[] players)
        {
            foreach (var p in players) connection.SendToPlayer(p, () => connection.Client?.ReceiveServerPacket(packet));
        }
        public IServerNetworkChannel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var ch)) Channels[channelName] = ch = new Vintagestory.Common.NetworkChannel(channelName, connection, true);
            return ch;
        }
        public IServerNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var ch) ? ch : null;
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        public void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null)
        {
            pos = pos.Copy();
            connection.SendToPlayer(player, () => connection.Client?.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data));
        }
        /// <summary>Entity packets reach the player's client's copy of the entity.</summary>
        public void SendEntityPacket(IServerPlayer player, long entityid, int packetId, byte[] data = null)
            => connection.SendToPlayer(player, () => connection.Client?.GetEntityById(entityid)?.OnReceivedServerPacket(packetId, data));
        /// <summary>
        /// Passes a null player to SendEntityPacket, which only ever reaches connection.Client, the
        /// one local client; the game's broadcast goes to every client tracking the entity.
        /// </summary>
        public void BroadcastEntityPacket(long entityid, int packetId, byte[] data = null) => SendEntityPacket(null, entityid, packetId, data);
        public void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers)
        {
            if (skipPlayers != null && skipPlayers.Any(p => p?.PlayerUID == connection.Client?.Player?.PlayerUID)) return;
            SendBlockEntityPacket(null, pos, packetId, data);
        }
    }
}
