// Stand-in for the macOS framework Foundation: the main thread's run loop. It runs the work handed to the
// main thread in order (each input line of the stand-in input device among it), the due timers (Core
// Animation), and, once the queue has drained, AppKit's display pass, until it is stopped.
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
        private static bool stopped;

        /// <summary>The thread of the last loop run; before any, the first thread that used the stand-in.</summary>
        internal static Thread MainThread { get; private set; } = Thread.CurrentThread;

        internal static bool IsMainThread => MainThread == Thread.CurrentThread;

        /// <summary>Called by the first use of the stand-in, so that its thread counts as the main thread.</summary>
        internal static void Touch() { }

        static MainLoop() { }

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

        /// <summary>Runs the loop on the calling thread, which becomes the main thread, until Stop.</summary>
        internal static void Run()
        {
            MainThread = Thread.CurrentThread;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
            try
            {
                while (true)
                {
                    Action next = null;
                    var idle = false;
                    lock (gate)
                    {
                        if (stopped)
                        {
                            stopped = false;
                            return;
                        }
                        var now = DateTime.UtcNow;
                        if (queue.Count > 0)
                        {
                            next = queue.Dequeue();
                        }
                        else
                        {
                            Tuple<DateTime, Action> first = null;
                            foreach (var timer in timers)
                                if (first == null || timer.Item1 < first.Item1) first = timer;
                            if (first != null && first.Item1 <= now)
                            {
                                timers.Remove(first);
                                next = first.Item2;
                            }
                            else if (AppKit.Display.Dirty)
                            {
                                idle = true;
                            }
                            else
                            {
                                var wait = first != null ? first.Item1 - now : TimeSpan.FromSeconds(1);
                                Monitor.Wait(gate, wait > TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait);
                                continue;
                            }
                        }
                    }
                    if (idle) AppKit.Display.Pass();
                    else next();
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
