// Stand-in of the maker's library type ArcanumLib.Spatial.PlayerProximityTracker: checks the online players against each
// registered listener every TickIntervalMs and tells it who entered, stayed in or left its radius (around the block's centre).
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ArcanumLib.Spatial
{
    public class PlayerProximityTracker : global::Vintagestory.API.Common.ModSystem
    {
        public static int TickIntervalMs => 1000;

        private ICoreServerAPI sapi;
        private readonly Dictionary<IPlayerProximityListener, HashSet<string>> listeners = new Dictionary<IPlayerProximityListener, HashSet<string>>();

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            api.Event.RegisterGameTickListener(_ => Tick(), TickIntervalMs);
        }

        public void Register(IPlayerProximityListener listener)
        {
            if (listener != null && !listeners.ContainsKey(listener)) listeners[listener] = new HashSet<string>();
        }

        public void Unregister(IPlayerProximityListener listener)
        {
            if (listener != null) listeners.Remove(listener);
        }

        private void Tick()
        {
            var players = sapi.World.AllOnlinePlayers.OfType<IServerPlayer>().Where(p => p.Entity != null).ToList();
            foreach (var kv in listeners.ToList())
            {
                var listener = kv.Key;
                var inside = kv.Value;
                var pos = listener.Position;
                if (pos == null) continue;
                float r = listener.Radius;
                foreach (var p in players)
                {
                    bool within = p.Entity.Pos.Dimension == pos.dimension
                        && p.Entity.Pos.SquareDistanceTo(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5) <= r * r;
                    if (within && inside.Add(p.PlayerUID)) listener.OnPlayerEntered(p);
                    else if (within) listener.OnPlayerStayed(p);
                    else if (inside.Remove(p.PlayerUID)) listener.OnPlayerExited(p);
                    if (!listeners.ContainsKey(listener)) break;
                }
                inside.RemoveWhere(uid => !players.Any(p => p.PlayerUID == uid));
            }
        }
    }
}
