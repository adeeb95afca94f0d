// Stand-in of the game's type Vintagestory.API.Client.IClientNetworkChannel: a client channel.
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
    public interface IClientNetworkChannel : INetworkChannel
    {
        bool Connected { get; }
        new IClientNetworkChannel RegisterMessageType(Type type);
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }
}
