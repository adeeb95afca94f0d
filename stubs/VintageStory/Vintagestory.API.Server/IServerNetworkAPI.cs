// Stand-in of the game's type Vintagestory.API.Server.IServerNetworkAPI: the server's network.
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
    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        new IServerNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(IServerPlayer player, BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket<T>(IServerPlayer player, BlockPos pos, int packetId, T data = default) => SendBlockEntityPacket(player, pos, packetId, SerializerUtil.Serialize(data));
        void BroadcastBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null, params IServerPlayer[] skipPlayers);
        void BroadcastBlockEntityPacket<T>(BlockPos pos, int packetId, T data = default) => BroadcastBlockEntityPacket(pos, packetId, SerializerUtil.Serialize(data));
        /// <summary>Sends a raw engine packet to the players.</summary>
        void SendArbitraryPacket(Packet_Server packet, params IServerPlayer[] players);
        /// <summary>
        /// Entity packets are dropped here; the game sends them to the player or broadcasts them.
        /// </summary>
        void SendEntityPacket(IServerPlayer player, long entityid, int packetId, byte[] data = null) { }
        void BroadcastEntityPacket(long entityid, int packetId, byte[] data = null) { }
    }
}
