// The start of the program: the console host. Reads one command a line until "quit".
using System;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = args.Length > 1 && args[0] == "--data" ? args[1] : null;
            var host = Host.Start(data, Console.Out);
            host.Print("[host] ready: /cmd, .cmd, place, break, use, hold, spawn, interact, hit, entity, key, keys, tick, say, inv, put, take, hover, dialog, click, type, wheel, join, as, quit");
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
