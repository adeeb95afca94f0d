// Stand-in of the game's network packet type Packet_Server (global namespace): a raw packet of the engine from the server to a client; id 17 carries a map chunk, id 30 inventory contents.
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

public class Packet_Server
{
    public const int MapChunkId = 17;
    public const int InventoryContentsId = 30;
    public int Id;
    public Packet_MapChunk MapChunk;
    public Packet_InventoryContents InventoryContents;
}
