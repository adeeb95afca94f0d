// Stand-in of the game's type Vintagestory.Common.NetworkChannel: a named channel on one side: message types by their order of registration, handlers by type.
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

namespace Vintagestory.Common
{
    /// <summary>
    /// Numbers message types by registration order, so both sides must register the same types in
    /// the same order. A packet carries that number and the protobuf bytes through the
    /// LocalConnection. Receiving decodes by number and calls the handler for the decoded type,
    /// passing the sending player on the server side; a message without a handler is dropped. A
    /// server send that names no players goes to the one client, and BroadcastPacket skips that
    /// client when it is excepted.
    /// </summary>
    public class NetworkChannel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly List<Type> types = new List<Type>();
        readonly Dictionary<Type, Delegate> handlers = new Dictionary<Type, Delegate>();
        readonly LocalConnection connection;
        readonly bool serverSide;
        public string ChannelName { get; }
        public bool Connected => true;
        public NetworkChannel(string name, LocalConnection connection, bool serverSide) { ChannelName = name; this.connection = connection; this.serverSide = serverSide; }
        public NetworkChannel RegisterMessageType(Type type) { if (!types.Contains(type)) types.Add(type); return this; }
        INetworkChannel INetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { Check(typeof(T)); handlers[typeof(T)] = handler; return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { Check(typeof(T)); handlers[typeof(T)] = handler; return this; }
        void Check(Type t) { if (!types.Contains(t)) throw new Exception("Message type " + t + " is not registered on channel " + ChannelName); }

        byte[] Encode(object message, out int index)
        {
            var t = message.GetType();
            index = types.IndexOf(t);
            if (index < 0) throw new Exception("Message type " + t + " is not registered on channel " + ChannelName);
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            return ms.ToArray();
        }
        object Decode(int index, byte[] data)
        {
            if (index >= types.Count) throw new Exception("Channel " + ChannelName + " has no message type number " + index);
            return SerializerUtil.Deserialize(types[index], data);
        }
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            var data = Encode(message, out int index);
            // No player named: the client's.
            foreach (var player in (players ?? Array.Empty<IServerPlayer>()).DefaultIfEmpty()) connection.SendToPlayer(player, () => connection.Client?.ReceiveChannelPacket(ChannelName, index, data));
        }
        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            var client = connection.Client;
            if (client == null || (exceptPlayers != null && exceptPlayers.Any(p => p?.PlayerUID == client.Player?.PlayerUID))) return;
            SendPacket(message, Array.Empty<IServerPlayer>());
        }
        public void SendPacket<T>(T message)
        {
            var data = Encode(message, out int index);
            var player = connection.Client.Player.PlayerUID;
            connection.SendToServer(() => connection.Server.ReceiveChannelPacket(player, ChannelName, index, data));
        }
        public void Receive(IServerPlayer fromPlayer, int index, byte[] data)
        {
            var msg = Decode(index, data);
            if (!handlers.TryGetValue(msg.GetType(), out var h)) return;
            if (serverSide) h.DynamicInvoke(fromPlayer, msg); else h.DynamicInvoke(msg);
        }
    }
}
