// Stand-in of the game's type Vintagestory.API.Server.IServerNetworkChannel: a server channel.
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
    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType(Type type);
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}
