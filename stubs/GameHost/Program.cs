// The start of the program: the console host. Reads one command a line until "quit".
using System;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--data");
            string data = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
            // The server's view distance in blocks: chunk columns (32 blocks) farther than this from every player unload.
            at = Array.IndexOf(args, "--viewdistance");
            if (at >= 0 && at + 1 < args.Length) Vintagestory.Server.ServerConfig.Shared.MaxChunkRadius = Math.Max(1, int.Parse(args[at + 1]) / 32);
            // The joined player's role (admin by default), e.g. suplayer for a survival player who is not staff.
            at = Array.IndexOf(args, "--role");
            string role = at >= 0 && at + 1 < args.Length ? args[at + 1] : "admin";
            // The client's player (Player1 by default): a start on the same data as another name plays that player, his uid as "join" gives it.
            at = Array.IndexOf(args, "--player");
            var host = Host.Start(data, Console.Out, role, at >= 0 && at + 1 < args.Length ? args[at + 1] : "Player1");
            host.Print("[host] ready: /cmd, .cmd, place, break, use, hold, offhand, pick, toolmode, look, spawn, interact, hit, entity, key, keys, tick, climate, say, craft, smelt, inv, put, take, hover, dialog, click, type, wheel, join, as, respawn, quit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                host.Execute(line);
            }
            host.Stop();
            return 0;
        }
    }
}
