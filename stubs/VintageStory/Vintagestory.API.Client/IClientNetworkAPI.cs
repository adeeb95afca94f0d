// Stand-in of the game's type Vintagestory.API.Client.IClientNetworkAPI: the client's network.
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
    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        new IClientNetworkChannel GetChannel(string channelName);
        void SendBlockEntityPacket(BlockPos pos, int packetId, byte[] data = null);
        void SendBlockEntityPacket(int x, int y, int z, int packetId, byte[] data = null) => SendBlockEntityPacket(new BlockPos(x, y, z), packetId, data);
        void SendBlockEntityPacket<T>(BlockPos pos, int packetId, T data) => SendBlockEntityPacket(pos, packetId, SerializerUtil.Serialize(data));
        void SendEntityPacket(long entityid, int packetId, byte[] data = null);
        // Slot packets of the engine's item slot elements: the client's network hands SendPacketClient's to the server; a block entity's slot packet goes to the block entity as its packet id and bytes.
        void SendBlockEntityPacket(int x, int y, int z, object packet) => SendBlockEntityPacket(new BlockPos(x, y, z), ((Packet_Client)packet).Id, Packet_ClientSerializer.SerializeToBytes((Packet_Client)packet));
        void SendPacketClient(object packetClient) { }
    }
}
