// Start of the Discord app stand-in: `dotnet run --project stubs/DiscordApp [folder]` listens on <folder>/discord-ipc-0
// (by default the folder the DiscordRPC package looks in: $XDG_RUNTIME_DIR, else $TMPDIR, $TMP, $TEMP, else /temp) and
// prints each handshake and presence until Enter.
using System;

namespace DiscordApp
{
    public static class Program
    {
        /// <summary>Starts the app on the folder given (else the package's), prints what it is sent, stops at Enter.</summary>
        public static void Main(string[] args)
        {
            using var app = IpcApp.Start(args.Length > 0 ? args[0] : null);
            app.Said += line => Console.WriteLine(line);
            Console.WriteLine("Discord app on " + app.SocketPath + " (Enter stops it)");
            Console.ReadLine();
        }
    }
}
