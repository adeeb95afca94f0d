// Stand-in of the game's network packet type Packet_Client (global namespace).
using System;

public class Packet_Client
{
}
