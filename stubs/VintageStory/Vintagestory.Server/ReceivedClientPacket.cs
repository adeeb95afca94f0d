// Stand-in of the game's type Vintagestory.Server.ReceivedClientPacket: a client packet waiting on the server's main thread, with the player who sent it.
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
using Vintagestory.Common;
using Vintagestory.GameContent;

namespace Vintagestory.Server
{
    public class ReceivedClientPacket
    {
        public ServerPlayer client;
        Packet_Client packet;
        public ReceivedClientPacket(ServerPlayer client, Packet_Client packet) { this.client = client; this.packet = packet; }
        public Packet_Client Packet => packet;
    }
}
