// Stand-in of the game's type Vintagestory.Common.Packet_Server: a raw packet of the engine from the server to a client; id 30 carries inventory contents.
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
    public class Packet_Server
    {
        public const int InventoryContentsId = 30;
        public int Id;
        public Packet_InventoryContents InventoryContents;
    }
}
