// Stand-in of the maker's type ArcanumLib.Network.ServerBroadcaster: sends one packet on a server channel to every online player.
using System.Linq;
using Vintagestory.API.Server;

namespace ArcanumLib.Network
{
    public static class ServerBroadcaster
    {
        public static void BroadcastPacket<T>(ICoreServerAPI sapi, IServerNetworkChannel channel, T packet)
        {
            if (sapi == null || channel == null || packet == null) return;
            var players = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().ToArray();
            if (players.Length > 0) channel.SendPacket(packet, players);
        }
    }
}
