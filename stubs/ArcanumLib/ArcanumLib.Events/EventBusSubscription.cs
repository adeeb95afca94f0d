// Stand-in of the maker's type ArcanumLib.Events.EventBusSubscription: disposing it detaches its handler.
using System;

namespace ArcanumLib.Events
{
    public sealed class EventBusSubscription : IDisposable
    {
        private Action onDispose;

        internal EventBusSubscription(Action onDispose)
        {
            this.onDispose = onDispose;
        }

        public bool IsActive => onDispose != null;

        public void Dispose()
        {
            onDispose?.Invoke();
            onDispose = null;
        }
    }
}
