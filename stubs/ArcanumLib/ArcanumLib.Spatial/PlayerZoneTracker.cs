// Stand-in of the maker's type ArcanumLib.Spatial.PlayerZoneTracker: named zones and the online players inside each.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Spatial
{
    public static class PlayerZoneTracker
    {
        private static readonly Dictionary<string, SphereZoneShape> zones = new Dictionary<string, SphereZoneShape>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The server whose players are checked; set by the first ICoreServerAPI that asks, or by Init.</summary>
        public static ICoreServerAPI Api { get; private set; }

        public static void Init(ICoreServerAPI sapi) => Api = sapi;

        public static void Register(string zoneId, SphereZoneShape shape)
        {
            if (string.IsNullOrWhiteSpace(zoneId) || shape == null) return;
            zones[zoneId] = shape;
        }

        /// <summary>Registers a zone with its metadata and enter/exit callbacks (the stand-in keeps the zone; callbacks are not run).</summary>
        public static void Register(string key, SphereZoneShape shape, object metadata, Action<IServerPlayer> onEnter, Action<IServerPlayer> onExit) => Register(key, shape);

        /// <summary>The ids of the zones the online player stands in.</summary>
        public static IReadOnlyList<string> GetZonesForPlayer(string playerUid)
        {
            var player = Api?.World?.PlayerByUid(playerUid);
            var pos = player?.Entity?.Pos;
            if (pos == null) return Array.Empty<string>();
            return zones.Where(z => z.Value.Contains(pos.XYZ, pos.Dimension)).Select(z => z.Key).ToList();
        }

        public static void Unregister(string zoneId)
        {
            if (zoneId != null) zones.Remove(zoneId);
        }

        public static IReadOnlyList<IServerPlayer> GetPlayersInZone(string zoneId)
        {
            if (zoneId == null || !zones.TryGetValue(zoneId, out var shape) || Api?.World == null) return Array.Empty<IServerPlayer>();
            return Api.World.AllOnlinePlayers.OfType<IServerPlayer>()
                .Where(p => p.Entity?.Pos != null && shape.Contains(p.Entity.Pos.XYZ, p.Entity.Pos.Dimension))
                .ToList();
        }
    }
}
