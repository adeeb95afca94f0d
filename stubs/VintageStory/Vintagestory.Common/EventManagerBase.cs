// Stand-in of the game's type Vintagestory.Common.EventManagerBase: the engine's event manager common to both sides: tick listeners, callbacks, the event bus.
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
    /// <summary>
    /// Keeps tick listeners and one-shot callbacks in one locked list, with ids counted up from 1
    /// and due times taken from the injected clock; unregistering either kind removes by id. Tick
    /// drains queued main-thread tasks first, then runs what is due, logging a handler's exception
    /// rather than throwing it. A listener with interval 100, due at 1000 and run at 1030, gets dt
    /// 0.13 and is next due at 1130. Bus events go to handlers by descending priority until one
    /// sets PreventSubsequent.
    /// </summary>
    public abstract class EventManagerBase : IEventAPI
    {
        class Listener { public long Id; public Action<float> Handler; public int Interval; public long Next; public bool Once; }
        readonly List<Listener> listeners = new List<Listener>();
        readonly Queue<Action> mainThreadTasks = new Queue<Action>();
        readonly List<(double priority, string filter, EventBusListenerDelegate handler)> busListeners = new List<(double, string, EventBusListenerDelegate)>();
        long nextId = 1;
        protected readonly Func<long> clock;
        public ILogger Logger;
        public event TestBlockAccessDelegate OnTestBlockAccess;
        public event TestBlockAccessClaimDelegate OnTestBlockAccessClaim;
        protected EventManagerBase(Func<long> clock) { this.clock = clock; }
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var gtl = new GameTickListener { ListenerId = nextId++, Handler = onGameTick, Millisecondinterval = millisecondInterval };
            var l = new Listener { Id = gtl.ListenerId, Handler = gtl.OnTriggered, Interval = Math.Max(1, millisecondInterval), Next = clock() + millisecondInterval + initialDelayOffsetMs };
            lock (listeners) listeners.Add(l);
            return l.Id;
        }
        public long RegisterGameTickListener(Action<IWorldAccessor, BlockPos, float> onGameTick, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var gtl = new GameTickListenerBlock { Handler = onGameTick, Pos = pos, Millisecondinterval = millisecondInterval };
            return RegisterGameTickListener(gtl.OnTriggered, millisecondInterval, initialDelayOffsetMs);
        }
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            var l = new Listener { Id = nextId++, Handler = onDelayedCallback, Interval = millisecondDelay, Next = clock() + millisecondDelay, Once = true };
            lock (listeners) listeners.Add(l);
            return l.Id;
        }
        public void UnregisterCallback(long listenerId) { lock (listeners) listeners.RemoveAll(l => l.Id == listenerId); }
        public void UnregisterGameTickListener(long listenerId) => UnregisterCallback(listenerId);
        public void EnqueueMainThreadTask(Action action, string code) { lock (mainThreadTasks) mainThreadTasks.Enqueue(action); }
        public void PushEvent(string eventName, IAttribute data = null)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            foreach (var l in busListeners.OrderByDescending(b => b.priority).ToList())
            {
                if (l.filter != null && l.filter != eventName) continue;
                l.handler(eventName, ref handling, data);
                if (handling == EnumHandling.PreventSubsequent) break;
            }
        }
        public void RegisterEventBusListener(EventBusListenerDelegate OnEvent, double priority = 0.5, string filterByEventName = null) => busListeners.Add((priority, filterByEventName, OnEvent));

        /// <summary>Runs what is due at the current time: main thread tasks, then tick listeners and callbacks.</summary>
        public void Tick()
        {
            RunMainThreadTasks();
            TickListeners();
        }
        public void RunMainThreadTasks()
        {
            while (true) { Action a; lock (mainThreadTasks) { if (mainThreadTasks.Count == 0) break; a = mainThreadTasks.Dequeue(); } Run(() => a()); }
        }
        /// <summary>Runs the tick listeners and callbacks that are due.</summary>
        public void TickListeners()
        {
            long now = clock();
            List<Listener> due;
            lock (listeners) due = listeners.Where(l => l.Next <= now).ToList();
            foreach (var l in due)
            {
                lock (listeners) { if (!listeners.Contains(l)) continue; if (l.Once) listeners.Remove(l); }
                float dt = (l.Interval + (now - l.Next)) / 1000f;
                l.Next = now + l.Interval;
                Run(() => l.Handler(dt));
            }
        }
        void Run(Action a) { try { a(); } catch (Exception e) { Logger?.Error("Exception in a tick handler: {0}", e); } }

        public EnumWorldAccessResponse TriggerTestBlockAccess(IPlayer player, BlockSelection blockSel, EnumBlockAccessFlags accessType, ref string claimant, LandClaim claim, EnumWorldAccessResponse response)
        {
            if (claim != null && OnTestBlockAccessClaim != null)
                foreach (TestBlockAccessClaimDelegate d in OnTestBlockAccessClaim.GetInvocationList()) response = d(player, blockSel, accessType, ref claimant, claim, response);
            if (OnTestBlockAccess != null)
                foreach (TestBlockAccessDelegate d in OnTestBlockAccess.GetInvocationList()) response = d(player, blockSel, accessType, ref claimant, response);
            return response;
        }
    }
}
