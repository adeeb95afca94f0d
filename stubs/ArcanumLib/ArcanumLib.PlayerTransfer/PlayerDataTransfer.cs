// Stand-in of the maker's type ArcanumLib.PlayerTransfer.PlayerDataTransfer: the registry of per-mod handlers that move a player's stored data to another account.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace ArcanumLib.PlayerTransfer
{
    public static class PlayerDataTransfer
    {
        private static readonly Dictionary<string, Action<PlayerTransferContext>> handlers = new Dictionary<string, Action<PlayerTransferContext>>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<Action<IServerPlayer>> afterEntityMerge = new List<Action<IServerPlayer>>();
        private static readonly Dictionary<string, bool> entityAttributePrefixes = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly List<Func<ITreeAttribute, IEnumerable<string>>> entityAttributeSelectors = new List<Func<ITreeAttribute, IEnumerable<string>>>();
        private static readonly HashSet<string> customDataPrefixes = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Func<string, string, string>> customDataMergers = new Dictionary<string, Func<string, string, string>>(StringComparer.Ordinal);

        /// <summary>Watched entity attributes whose key starts with prefix move with the player; fill-only ones are only taken where the target has none.</summary>
        public static void RegisterEntityAttributePrefix(string prefix, bool fillOnly = false)
        {
            lock (entityAttributePrefixes) entityAttributePrefixes[prefix] = fillOnly;
        }

        /// <summary>Names further attribute keys to move, read from the source's watched attributes.</summary>
        public static void RegisterEntityAttributeSelector(Func<ITreeAttribute, IEnumerable<string>> selector)
        {
            lock (entityAttributeSelectors) if (!entityAttributeSelectors.Contains(selector)) entityAttributeSelectors.Add(selector);
        }

        /// <summary>Custom player data keys with this prefix move with the player (the target's value is replaced).</summary>
        public static void RegisterCustomDataPrefix(string prefix)
        {
            lock (customDataPrefixes) customDataPrefixes.Add(prefix);
        }

        /// <summary>A moved custom data key whose target already holds a value gets merger(target, source).</summary>
        public static void RegisterCustomDataMerger(string key, Func<string, string, string> merger)
        {
            lock (customDataMergers) customDataMergers[key] = merger;
        }

        /// <summary>The keys of the tree that move, each with whether it is fill-only.</summary>
        public static Dictionary<string, bool> SelectEntityAttributes(ITreeAttribute tree)
        {
            var keys = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (tree == null) return keys;
            List<KeyValuePair<string, bool>> prefixes;
            lock (entityAttributePrefixes) prefixes = entityAttributePrefixes.ToList();
            foreach (var kv in tree.ToList())
                foreach (var p in prefixes)
                    if (kv.Key.StartsWith(p.Key, StringComparison.Ordinal)) { keys[kv.Key] = keys.TryGetValue(kv.Key, out bool f) ? f && p.Value : p.Value; }
            List<Func<ITreeAttribute, IEnumerable<string>>> selectors;
            lock (entityAttributeSelectors) selectors = entityAttributeSelectors.ToList();
            foreach (var sel in selectors)
                foreach (var key in sel(tree) ?? Enumerable.Empty<string>())
                    if (key != null && tree.HasAttribute(key)) keys[key] = false;
            return keys;
        }

        public static bool IsTransferredCustomData(string key)
        {
            lock (customDataPrefixes) return key != null && customDataPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));
        }

        public static Func<string, string, string> CustomDataMerger(string key)
        {
            lock (customDataMergers) return customDataMergers.TryGetValue(key ?? "", out var m) ? m : null;
        }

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
                catch (Exception ex) { ctx.Note(kv.Key, "failed: " + ex.Message); ctx.Failures.Add(kv.Key); }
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
