// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PlayerDataTransfer: the registry of per-mod handlers that move a player's stored data to another account.
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace ArcanumLib.PlayerTransfer
{
    public static class PlayerDataTransfer
    {
        private static readonly Dictionary<string, Action<PlayerTransferContext>> handlers = new Dictionary<string, Action<PlayerTransferContext>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Action<IServerPlayer>> afterEntityMerge = new List<Action<IServerPlayer>>();

        /// <summary>Registers (or replaces) the handler with this id.</summary>
        public static void Register(string id, Action<PlayerTransferContext> handler)
        {
            lock (handlers) handlers[id] = handler;
        }

        /// <summary>Runs after the target player's entity data was merged.</summary>
        public static void OnAfterEntityMerge(Action<IServerPlayer> callback)
        {
            lock (afterEntityMerge) afterEntityMerge.Add(callback);
        }

        /// <summary>Runs every registered handler on the context; a failing handler is noted and skipped.</summary>
        public static PlayerTransferContext RunHandlers(PlayerTransferContext ctx)
        {
            List<KeyValuePair<string, Action<PlayerTransferContext>>> list;
            lock (handlers) list = new List<KeyValuePair<string, Action<PlayerTransferContext>>>(handlers);
            foreach (var kv in list)
            {
                try { kv.Value(ctx); }
                catch (Exception ex) { ctx.Note(kv.Key, "failed: " + ex.Message); }
            }
            return ctx;
        }

        public static void RunAfterEntityMerge(IServerPlayer player)
        {
            List<Action<IServerPlayer>> list;
            lock (afterEntityMerge) list = new List<Action<IServerPlayer>>(afterEntityMerge);
            foreach (var cb in list) cb(player);
        }
    }
}
