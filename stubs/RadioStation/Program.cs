// Start of the radio station stand-in: `dotnet run --project stubs/RadioStation [port] [folder]` streams the
// audio files of the folder (by default its music folder) on 127.0.0.1 until Enter.
using System;
using System.IO;

namespace RadioStation
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8000;
            string folder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "music");
            using var station = Station.Start(folder, port);
            station.Requested += path => Console.WriteLine("GET " + path);
            Console.WriteLine("Radio station on " + station.BaseUrl + ", playing " + string.Join(", ", station.Mounts()) + " (Enter stops it)");
            Console.ReadLine();
        }
    }
}
