// Stand-in of the maker's library type ArcanumLib.Network.TypedNetworkChannel: a network channel of typed messages over the game's channel: both sides register the same types in the same order, then handle and send them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cairo;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace ArcanumLib.Network
{
    public class TypedNetworkChannel
    {
        readonly ICoreAPI api;
        readonly INetworkChannel channel;
        public string Name { get; }
        public TypedNetworkChannel(ICoreAPI api, string name)
        {
            this.api = api;
            Name = name;
            channel = api.Network.GetChannel(name) ?? api.Network.RegisterChannel(name);
        }
        public TypedNetworkChannel AddMessageType<T>() { channel.RegisterMessageType<T>(); return this; }
        /// <summary>Registers the type (in call order, as AddMessageType) and handles it on this side; on the server the sender is not passed on.</summary>
        public TypedNetworkChannel On<T>(Action<T> handler)
        {
            channel.RegisterMessageType<T>();
            if (channel is IClientNetworkChannel cc && api.Side == EnumAppSide.Client) cc.SetMessageHandler<T>(msg => handler(msg));
            else ((IServerNetworkChannel)channel).SetMessageHandler<T>((_, msg) => handler(msg));
            return this;
        }
        /// <summary>Registers the type (in call order) and handles it when a client sends it, with the player who sent it.</summary>
        public TypedNetworkChannel OnServer<T>(Action<IServerPlayer, T> handler)
        {
            channel.RegisterMessageType<T>();
            ((IServerNetworkChannel)channel).SetMessageHandler<T>((player, msg) => handler(player, msg));
            return this;
        }
        /// <summary>Client to server.</summary>
        public void Send<T>(T message) => ((IClientNetworkChannel)channel).SendPacket(message);
        /// <summary>Server to one client.</summary>
        public void SendToPlayer<T>(T message, IServerPlayer player) => ((IServerNetworkChannel)channel).SendPacket(message, player);
        /// <summary>Server to every client.</summary>
        public void Broadcast<T>(T message) => ((IServerNetworkChannel)channel).BroadcastPacket(message);
    }
}
