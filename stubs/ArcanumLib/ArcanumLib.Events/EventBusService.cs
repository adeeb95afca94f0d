// Stand-in of the maker's type ArcanumLib.Events.EventBusService: an in-process publish/subscribe bus keyed by payload type and tag.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcanumLib.Events
{
    public class EventBusService
    {
        private sealed class Entry
        {
            public Type Type;
            public string Tag;
            public EventBusPriority Priority;
            public Action<object> Handler;
        }

        private readonly List<Entry> entries = new List<Entry>();

        private EventBusSubscription Add(Type type, string tag, Action<object> handler, EventBusPriority priority)
        {
            var e = new Entry { Type = type, Tag = tag, Priority = priority, Handler = handler };
            lock (entries) entries.Add(e);
            return new EventBusSubscription(() => { lock (entries) entries.Remove(e); });
        }

        public EventBusSubscription Subscribe<T>(string tag, Action<T> handler, EventBusPriority priority = EventBusPriority.Normal) where T : IEvent
            => Add(typeof(T), tag, o => handler((T)o), priority);

        public EventBusSubscription Subscribe<T>(Action<T> handler, EventBusPriority priority = EventBusPriority.Normal) where T : IEvent
            => Add(typeof(T), null, o => handler((T)o), priority);

        public EventBusSubscription Subscribe(string tag, Action<object> handler, EventBusPriority priority = EventBusPriority.Normal)
            => Add(null, tag, handler, priority);

        private int Dispatch(Type type, string tag, object payload)
        {
            List<Entry> targets;
            lock (entries)
            {
                targets = entries.Where(e =>
                        (e.Type == null || e.Type == type || (payload != null && e.Type.IsInstanceOfType(payload)))
                        && e.Tag == tag)
                    .OrderByDescending(e => e.Priority).ToList();
            }
            foreach (var e in targets) e.Handler(payload);
            return targets.Count;
        }

        public int Publish<T>(string tag, T payload) where T : IEvent => Dispatch(typeof(T), tag, payload);
        public int Publish<T>(T payload) where T : IEvent => Dispatch(typeof(T), null, payload);
        public int Publish(string tag, object payload) => Dispatch(payload?.GetType(), tag, payload);

        public void Clear<T>() where T : IEvent { lock (entries) entries.RemoveAll(e => e.Type == typeof(T)); }
        public void ClearAll() { lock (entries) entries.Clear(); }
        public int SubscriberCount<T>() where T : IEvent { lock (entries) return entries.Count(e => e.Type == typeof(T)); }
        public int SubscriberCount<T>(string tag) where T : IEvent { lock (entries) return entries.Count(e => e.Type == typeof(T) && e.Tag == tag); }
    }
}
