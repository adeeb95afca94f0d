// Stand-in of a Discord bridge mod's link backend (the mod can't be had): pairing codes per player, valid for a while,
// and the Discord accounts linked by them, kept while the server runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vintagestory.API.Server;
using VsQuest;

namespace DiscordBridge
{
    public class DiscordLinkBackend : IDiscordLinkProvider
    {
        public const int CodeSeconds = 300;
        // Letters and digits that can't be mistaken for one another.
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        readonly ICoreServerAPI api;
        readonly Random random = new Random();
        readonly Dictionary<string, (string uid, long expiresMs)> codes = new Dictionary<string, (string, long)>();
        readonly Dictionary<string, (string name, string at)> links = new Dictionary<string, (string, string)>();

        public DiscordLinkBackend(ICoreServerAPI api) { this.api = api; }

        /// <summary>The player's link: whether linked, the Discord name and the day it was linked.</summary>
        public Task<(bool linked, string status, string link)> GetStatusAsync(string playerUid)
        {
            lock (links) return Task.FromResult(links.TryGetValue(playerUid, out var l) ? (true, l.name, l.at) : (false, (string)null, (string)null));
        }

        /// <summary>A fresh code for the player, replacing an earlier one, and how long it is valid; the bridge's log names it.</summary>
        public (string code, int ttl) NewCode(IServerPlayer player)
        {
            lock (codes)
            {
                foreach (var old in codes.Where(c => c.Value.uid == player.PlayerUID).Select(c => c.Key).ToList()) codes.Remove(old);
                string code;
                do code = new string(Enumerable.Range(0, 4).Select(_ => Alphabet[random.Next(Alphabet.Length)]).ToArray());
                while (codes.ContainsKey(code));
                codes[code] = (player.PlayerUID, api.World.ElapsedMilliseconds + CodeSeconds * 1000L);
                api.Logger.Notification("[DiscordBridge] pairing code {0} for {1}, valid {2} s", code, player.PlayerName, CodeSeconds);
                return (code, CodeSeconds);
            }
        }

        /// <summary>Removes the player's link; false when there was none.</summary>
        public Task<bool> UnlinkAsync(string playerUid)
        {
            lock (links) return Task.FromResult(links.Remove(playerUid));
        }

        /// <summary>The bot's /link: a valid code links its player to the Discord account; the player's uid, or null for an unknown or expired code.</summary>
        public string Link(string code, string discordName)
        {
            string uid;
            lock (codes)
            {
                if (!codes.TryGetValue(code.ToUpperInvariant(), out var c)) return null;
                codes.Remove(code.ToUpperInvariant());
                if (c.expiresMs < api.World.ElapsedMilliseconds) return null;
                uid = c.uid;
            }
            lock (links) links[uid] = (discordName, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            return uid;
        }
    }
}
