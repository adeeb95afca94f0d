// Stand-in of the game's network packet type Packet_InventoryDoubleUpdate (global namespace).
using System;

public class Packet_InventoryDoubleUpdate
{
}
