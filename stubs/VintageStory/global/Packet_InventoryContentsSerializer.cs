// Stand-in of the game's network packet serializer Packet_InventoryContentsSerializer (global namespace).
using System;

public class Packet_InventoryContentsSerializer
{
}
