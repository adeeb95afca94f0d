// Stand-in of the game's type Vintagestory.Client.NoObf.ClientNetworkAPI: the client's network.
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

namespace Vintagestory.Client.NoObf
{
    public class ClientNetworkAPI : IClientNetworkAPI
    {
        readonly Vintagestory.Common.LocalConnection connection;
        public readonly Dictionary<string, Vintagestory.Common.NetworkChannel> Channels = new Dictionary<string, Vintagestory.Common.NetworkChannel>();
        public ClientNetworkAPI(Vintagestory.Common.LocalConnection connection) { this.connection = connection; }
        public IClientNetworkChannel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var ch)) Channels[channelName] = ch = new Vintagestory.Common.NetworkChannel(channelName, connection, false);
            return ch;
        }
        public IClientNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var ch) ? ch : null;
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        public void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null)
        {
            pos = pos.Copy();
            string uid = connection.Client.Player.PlayerUID;
            // Unlike the game's client, which serializes each packet into bytes for its
            // connection, this stub hands the server the caller's own data array inside a closure
            // on the local connection. If that closure runs after this method returns, changes the
            // caller makes to the array can show up on the server. This is also why pos is copied
            // first.
            connection.SendToServer(() => connection.Server.ReceiveBlockEntityPacket(uid, pos, packetId, data));
        }
        /// <summary>A slot packet of the engine's item slot elements (a Packet_Client) goes to the server in its bytes, from this client's player.</summary>
        public void SendPacketClient(object packetClient)
        {
            byte[] data = Packet_ClientSerializer.SerializeToBytes((Packet_Client)packetClient);
            string uid = connection.Client.Player.PlayerUID;
            connection.SendToServer(() => connection.Server.ReceiveInventoryPacket(uid, Packet_ClientSerializer.DeserializeBuffer(data, data.Length, new Packet_Client())));
        }
        /// <summary>The packet reaches the server's copy of the entity, from this client's player.</summary>
        public void SendEntityPacket(long entityid, int packetId, byte[] data = null)
        {
            string uid = connection.Client.Player.PlayerUID;
            connection.SendToServer(() => connection.Server.GetEntityById(entityid)?.OnReceivedClientPacket((IServerPlayer)connection.Server.PlayerByUid(uid), packetId, data));
        }
    }
}
