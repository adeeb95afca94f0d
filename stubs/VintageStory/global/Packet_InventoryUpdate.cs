// Stand-in of the game's network packet type Packet_InventoryUpdate (global namespace).
using System;

public class Packet_InventoryUpdate
{
}
