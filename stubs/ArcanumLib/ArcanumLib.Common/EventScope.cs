// Stand-in of the maker's type ArcanumLib.Common.EventScope: pairs each event subscribe with its unsubscribe; Dispose runs the unsubscribes.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace ArcanumLib.Common
{
    public sealed class EventScope : IDisposable
    {
        private readonly List<Action> detach = new List<Action>();

        public EventScope Add(Action attach, Action detachAction)
        {
            attach?.Invoke();
            if (detachAction != null) detach.Add(detachAction);
            return this;
        }

        public void Dispose()
        {
            for (int i = detach.Count - 1; i >= 0; i--) detach[i]();
            detach.Clear();
        }
    }
}
