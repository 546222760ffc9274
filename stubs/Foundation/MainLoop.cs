// Stand-in for the macOS framework Foundation: the main thread's run loop. It runs the work handed to the
// main thread in order, each input line of the stand-in input device, and the due timers, until it is
// stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Foundation
{
    internal static class MainLoop
    {
        private static readonly object gate = new object();
        private static readonly Queue<Action> queue = new Queue<Action>();
        private static readonly List<Tuple<DateTime, Action>> timers = new List<Tuple<DateTime, Action>>();
        private static Thread mainThread;
        private static bool stopped;

        internal static bool IsMainThread => mainThread == null || mainThread == Thread.CurrentThread;

        internal static void Post(Action action)
        {
            lock (gate)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(gate);
            }
        }

        internal static void After(TimeSpan delay, Action action)
        {
            lock (gate)
            {
                timers.Add(Tuple.Create(DateTime.UtcNow + delay, action));
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the action on the main thread and waits for it; inline when already there.</summary>
        internal static void Invoke(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(() =>
                {
                    try { action(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null) throw error;
            }
        }

        internal static void Stop()
        {
            lock (gate)
            {
                stopped = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the loop on the calling thread until Stop, or until the deadline passes.</summary>
        internal static void Run(DateTime deadline)
        {
            mainThread = Thread.CurrentThread;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
            try
            {
                while (true)
                {
                    Action next = null;
                    lock (gate)
                    {
                        if (stopped || DateTime.UtcNow >= deadline) return;
                        if (queue.Count > 0)
                        {
                            next = queue.Dequeue();
                        }
                        else
                        {
                            var now = DateTime.UtcNow;
                            var wake = deadline;
                            foreach (var timer in timers)
                            {
                                if (timer.Item1 <= now) { next = timer.Item2; timers.Remove(timer); break; }
                                if (timer.Item1 < wake) wake = timer.Item1;
                            }
                            if (next == null)
                            {
                                var wait = wake - now;
                                Monitor.Wait(gate, wait > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait);
                                continue;
                            }
                        }
                    }
                    next();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private sealed class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => MainLoop.Invoke(() => d(state));
        }
    }
}
