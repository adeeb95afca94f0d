// Stand-in of the game's type Vintagestory.Common.Packet_Client: a packet sent by a client to the server: its id and, for channel and block entity packets, where it goes.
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
using Vintagestory.GameContent;

namespace Vintagestory.Common
{
    public class Packet_Client
    {
        /// <summary>Ids of the stand-in: ChannelPacket (a mod network channel) and BlockEntityPacket.</summary>
        public const int ChannelPacket = 23, BlockEntityPacket = 21;
        public int Id;
        public string Channel;
        public int Index;
        public BlockPos Pos;
        public byte[] Data;
    }
}
