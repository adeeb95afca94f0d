// Stand-in of the maker's library type ArcanumLib.Gui.Hud.HudSnapshotSync<TSnapshot>: server side of a HUD;
// each player handed in gets a fresh snapshot built for them once per rateLimitMs, a player marked dirty at once;
// a removal snapshot tells a player's client to hide the HUD.
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace ArcanumLib.Gui.Hud
{
    public abstract class HudSnapshotSync<TSnapshot> : IDisposable where TSnapshot : class, IHudSnapshot, new()
    {
        protected readonly ICoreServerAPI sapi;
        protected readonly IServerNetworkChannel channel;
        private readonly Func<IServerPlayer, TSnapshot> buildSnapshot;
        private readonly int rateLimitMs;
        private readonly HashSet<string> dirty = new HashSet<string>();
        private readonly Dictionary<string, long> lastSentMs = new Dictionary<string, long>();

        protected HudSnapshotSync(ICoreServerAPI sapi, IServerNetworkChannel channel, Func<IServerPlayer, TSnapshot> buildSnapshot, int rateLimitMs = 500)
        {
            this.sapi = sapi;
            this.channel = channel;
            this.buildSnapshot = buildSnapshot;
            this.rateLimitMs = rateLimitMs;
        }

        public void MarkDirty(string playerUid)
        {
            if (playerUid != null) dirty.Add(playerUid);
        }

        public void ProcessUpdates(long nowMs, IEnumerable<string> playerUids)
        {
            if (playerUids == null) return;
            foreach (var uid in playerUids)
            {
                bool sentBefore = lastSentMs.TryGetValue(uid, out long last);
                if (sentBefore && !dirty.Contains(uid) && nowMs - last < rateLimitMs) continue;
                if (!(sapi.World.PlayerByUid(uid) is IServerPlayer player)) continue;
                var snapshot = buildSnapshot?.Invoke(player);
                if (snapshot == null) continue;
                SendPacket(uid, snapshot);
                lastSentMs[uid] = nowMs;
                dirty.Remove(uid);
            }
        }

        public void SendRemoval(string playerUid)
        {
            if (playerUid == null) return;
            lastSentMs.Remove(playerUid);
            dirty.Remove(playerUid);
            var snapshot = new TSnapshot();
            snapshot.MarkRemoved();
            SendPacket(playerUid, snapshot);
        }

        protected abstract void SendPacket(string playerUid, TSnapshot snapshot);

        public virtual void Dispose()
        {
            dirty.Clear();
            lastSentMs.Clear();
        }
    }
}
