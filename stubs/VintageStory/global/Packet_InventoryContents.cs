// Stand-in of the game's network packet type Packet_InventoryContents (global namespace).
using System;

public class Packet_InventoryContents
{
}
