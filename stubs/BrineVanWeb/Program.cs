// Start of the website backend stand-in: `dotnet run --project stubs/BrineVanWeb [port]` serves on 127.0.0.1 and localhost until Enter.
using System;

namespace BrineVanWeb
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 8080;
            using var backend = WebBackend.Start(port);
            Console.WriteLine("BrineVan website backend on " + backend.BaseUrl + " (Enter stops it)");
            Console.ReadLine();
        }
    }
}
