// Stand-in of the game's network packet serializer Packet_ClientSerializer (global namespace).
using System;

public class Packet_ClientSerializer
{
}
