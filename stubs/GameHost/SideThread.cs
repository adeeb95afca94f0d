// The start: one thread a side, as the game runs its server and its client each on its own thread.
// Work handed to a side runs there and the caller waits for it; an exception comes back to the caller.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GameHost
{
    public class SideThread
    {
        readonly BlockingCollection<(Action work, ManualResetEventSlim done, Exception[] error)> queue = new BlockingCollection<(Action, ManualResetEventSlim, Exception[])>();
        readonly Thread thread;

        public SideThread(string name)
        {
            thread = new Thread(Loop) { Name = name, IsBackground = true };
            thread.Start();
        }

        void Loop()
        {
            foreach (var (work, done, error) in queue.GetConsumingEnumerable())
            {
                try { work(); } catch (Exception e) { error[0] = e; }
                done.Set();
            }
        }

        public void Run(Action work)
        {
            if (Thread.CurrentThread == thread) { work(); return; }
            var error = new Exception[1];
            using var done = new ManualResetEventSlim();
            queue.Add((work, done, error));
            done.Wait();
            if (error[0] != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error[0]).Throw();
        }

        public T Run<T>(Func<T> work) { T result = default; Run(() => { result = work(); }); return result; }
    }
}
