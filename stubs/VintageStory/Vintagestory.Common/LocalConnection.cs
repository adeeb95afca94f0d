// Stand-in of the game's type Vintagestory.Common.LocalConnection: the link between the server and the client in one process: each packet goes through protobuf-net and waits in a queue until the host pumps it; a player joined without a client has no link.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.Common
{
    public class LocalConnection
    {
        public Server.ServerMain Server;
        public Client.NoObf.ClientMain Client;
        /// <summary>Where a delivery to each side runs (the host hands them to the side's thread).</summary>
        public Action<Action> RunOnServer = a => a(), RunOnClient = a => a();
        readonly Queue<Action> toClient = new Queue<Action>();
        readonly Queue<Action> toServer = new Queue<Action>();
        public void SendToClient(Action deliver) { lock (toClient) toClient.Enqueue(deliver); }
        public void SendToServer(Action deliver) { lock (toServer) toServer.Enqueue(deliver); }
        /// <summary>Where the text sent to a player joined without a client of its own goes (player name, text): the host prints it.</summary>
        public Action<string, string> ShowToPlayerWithoutClient = (name, text) => { };
        /// <summary>Sends to one player: to the client when it is the client's player (or no player is named); a player without a client
        /// is shown the text (a chat line or an error), and a packet for it, with no text, goes nowhere.</summary>
        public void SendToPlayer(IPlayer player, Action deliver, string text = null)
        {
            if (player == null || player.PlayerUID == Client?.Player?.PlayerUID) SendToClient(deliver);
            else if (text != null) ShowToPlayerWithoutClient(player.PlayerName, text);
        }
        /// <summary>Delivers every waiting packet, both ways, until none is left.</summary>
        public void Pump()
        {
            for (int guard = 0; guard < 1000; guard++)
            {
                Action a = null; Action<Action> run = RunOnServer;
                lock (toServer) if (toServer.Count > 0) a = toServer.Dequeue();
                if (a == null) { run = RunOnClient; lock (toClient) if (toClient.Count > 0) a = toClient.Dequeue(); }
                if (a == null) return;
                try { run(a); } catch (Exception e) { (Server?.Logger ?? Client?.Logger)?.Error("Packet handler failed: {0}", e); }
            }
        }
    }
}
