// Stand-in of the maker's type CyterexServerMods.Modules.Karma.KarmaManager: each player's karma points, their level and its colour,
// the points kept as the karma module's data in the save game.
// The points are mirrored into the player entity's watched attributes "karmaPoints" and "karmaLevel", where the parts read them,
// also when the player joins.
using System.Collections.Generic;
using CyterexServerMods.Modules.Karma.Data;
using Newtonsoft.Json;
using Vintagestory.API.Server;

namespace CyterexServerMods.Modules.Karma
{
    public class KarmaManager
    {
        /// <summary>Lowest points of each level, best first.</summary>
        private static readonly (KarmaLevel Level, int Threshold, string Color)[] Levels =
        {
            (KarmaLevel.Divine, 9000, "#fff0a8"),
            (KarmaLevel.White, 4000, "#ffd48a"),
            (KarmaLevel.Blue, 1000, "#a8e4a0"),
            (KarmaLevel.Green, -1000, "#e9ddce"),
            (KarmaLevel.Yellow, -3000, "#e68c40"),
            (KarmaLevel.Red, -6000, "#d14d2e"),
            (KarmaLevel.Black, int.MinValue, "#ad2614"),
        };

        private const string SaveKey = "cyterex-karma";

        private readonly ICoreServerAPI sapi;
        private readonly Dictionary<string, int> points = new Dictionary<string, int>();

        /// <summary>Keeps the points, loaded with the save game and stored when the world is saved; a joining player's points are put on the entity.</summary>
        public KarmaManager(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            if (sapi == null) return;
            sapi.Event.SaveGameLoaded += () =>
            {
                byte[] data = sapi.WorldManager.SaveGame.GetData(SaveKey);
                if (data == null) return;
                lock (points)
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, int>>(System.Text.Encoding.UTF8.GetString(data))) points[kv.Key] = kv.Value;
            };
            sapi.Event.GameWorldSave += () =>
            {
                lock (points) sapi.WorldManager.SaveGame.StoreData(SaveKey, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(points)));
            };
            sapi.Event.PlayerJoin += player =>
            {
                int value;
                lock (points) { if (!points.TryGetValue(player.PlayerUID, out value)) return; }
                SetPlayerKarmaPoints(player.PlayerUID, value);
            };
        }

        public int GetPlayerKarmaPoints(string playerUid)
        {
            lock (points)
            {
                if (points.TryGetValue(playerUid, out int p)) return p;
            }
            var player = sapi?.World.PlayerByUid(playerUid) as IServerPlayer;
            return player?.Entity?.WatchedAttributes.GetInt("karmaPoints", 0) ?? 0;
        }

        public void SetPlayerKarmaPoints(string playerUid, int value)
        {
            lock (points) points[playerUid] = value;
            var entity = (sapi?.World.PlayerByUid(playerUid) as IServerPlayer)?.Entity;
            if (entity == null) return;
            entity.WatchedAttributes.SetInt("karmaPoints", value);
            entity.WatchedAttributes.SetInt("karmaLevel", (int)LevelOf(value));
            entity.WatchedAttributes.MarkPathDirty("karmaPoints");
        }

        public KarmaLevel GetPlayerKarma(string playerUid) => LevelOf(GetPlayerKarmaPoints(playerUid));

        public string GetPlayerKarmaColor(string playerUid) => GetKarmaColors()[GetPlayerKarma(playerUid)];

        public Dictionary<KarmaLevel, string> GetKarmaColors()
        {
            var colors = new Dictionary<KarmaLevel, string>();
            foreach (var l in Levels) colors[l.Level] = l.Color;
            return colors;
        }

        private static KarmaLevel LevelOf(int value)
        {
            foreach (var l in Levels) if (value >= l.Threshold) return l.Level;
            return KarmaLevel.Black;
        }
    }
}
