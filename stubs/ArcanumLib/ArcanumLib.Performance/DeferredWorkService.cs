// Stand-in of the maker's type ArcanumLib.Performance.DeferredWorkService: keyed deferred work on the server's
// callback queue. A keyed entry is replaced by a later Schedule of the same key and merged by Coalesce; each
// action runs in its own try/catch, failures are logged as warnings; with IsEnabled off work runs at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Server;

namespace ArcanumLib.Performance
{
    public class DeferredWorkService
    {
        readonly ICoreServerAPI sapi;
        readonly Dictionary<string, long> scheduled = new Dictionary<string, long>();
        readonly Dictionary<string, long> callbacks = new Dictionary<string, long>();
        readonly List<Action> endOfTick = new List<Action>();
        long endOfTickListener;

        public bool IsEnabled { get; set; } = true;

        public DeferredWorkService(ICoreServerAPI sapi) { this.sapi = sapi; }

        public void Schedule(string key, Action action, int delayMs) => Enqueue(scheduled, key, action, delayMs, true);
        public void Coalesce(string key, Action action, int delayMs) => Enqueue(scheduled, key, action, delayMs, false);
        public void ScheduleCallback(string key, Action action, int delayMs) => Enqueue(callbacks, key, action, delayMs, true);

        public bool IsPending(string key) => key != null && scheduled.ContainsKey(key);
        public bool IsCallbackPending(string key) => key != null && callbacks.ContainsKey(key);
        public void Cancel(string key) => Remove(scheduled, key);
        public void CancelCallback(string key) => Remove(callbacks, key);

        public void CancelCallbacksByPrefix(string prefix)
        {
            if (prefix == null) return;
            foreach (string key in callbacks.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList()) Remove(callbacks, key);
        }

        public void AtEndOfTick(Action action)
        {
            if (action == null) return;
            if (!IsEnabled) { Run("endoftick", action); return; }
            endOfTick.Add(action);
            if (endOfTickListener != 0) return;
            endOfTickListener = sapi.Event.RegisterCallback(_ =>
            {
                endOfTickListener = 0;
                var batch = endOfTick.ToList();
                endOfTick.Clear();
                foreach (var a in batch) Run("endoftick", a);
            }, 0);
        }

        void Enqueue(Dictionary<string, long> table, string key, Action action, int delayMs, bool replace)
        {
            if (action == null || key == null) return;
            if (!IsEnabled) { Run(key, action); return; }
            if (table.TryGetValue(key, out long id))
            {
                if (!replace) return;
                sapi.Event.UnregisterCallback(id);
            }
            long newId = 0;
            newId = sapi.Event.RegisterCallback(_ =>
            {
                if (table.TryGetValue(key, out long cur) && cur == newId) table.Remove(key);
                Run(key, action);
            }, Math.Max(0, delayMs));
            table[key] = newId;
        }

        void Remove(Dictionary<string, long> table, string key)
        {
            if (key != null && table.Remove(key, out long id)) sapi.Event.UnregisterCallback(id);
        }

        void Run(string key, Action action)
        {
            try { action(); }
            catch (Exception e) { sapi.Logger.Warning("[DeferredWorkService] deferred work '{0}' failed: {1}", key, e); }
        }
    }
}
