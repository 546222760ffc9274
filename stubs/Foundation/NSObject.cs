// Stand-in for the macOS framework Foundation: NSObject keeps a handle until Dispose and hands work to the
// stand-in's main loop; notifications are kept by a plain in-process notification centre; threads compare
// by reference, the main loop's thread being the main thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
    /// <summary>Handles: numbers that are non-zero until the object is disposed. The native (non-NSObject)
    /// objects (CGColor, CGPath, ...) are kept by handle, so that Runtime.GetNSObject finds them.</summary>
    internal static class NativeObjects
    {
        private static long lastHandle;
        private static readonly Dictionary<IntPtr, WeakReference<object>> kept = new Dictionary<IntPtr, WeakReference<object>>();

        internal static NativeHandle Next() => new NativeHandle((IntPtr)Interlocked.Increment(ref lastHandle));

        internal static NativeHandle Keep(object owner)
        {
            var handle = Next();
            lock (kept)
            {
                if (kept.Count > 0 && kept.Count % 4096 == 0)
                    foreach (var dead in kept.Where(e => !e.Value.TryGetTarget(out _)).Select(e => e.Key).ToList()) kept.Remove(dead);
                kept[handle] = new WeakReference<object>(owner);
            }
            return handle;
        }

        internal static object Find(IntPtr handle)
        {
            lock (kept) return kept.TryGetValue(handle, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        internal static void Forget(IntPtr handle)
        {
            lock (kept) kept.Remove(handle);
        }
    }

    public class NSObject : IDisposable, INativeObject
    {
        static NSObject() { MainLoop.Touch(); }

        private NativeHandle handle;

        public NSObject() { handle = NativeObjects.Next(); }

        public virtual NativeHandle Handle => handle;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            handle = NativeHandle.Zero;
        }

        public void InvokeOnMainThread(Action action) => MainLoop.Invoke(action);

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        /// <summary>Objects with a Foundation counterpart (NSObject, string); null for anything else.</summary>
        public static NSObject FromObject(object obj) =>
            obj is NSObject o ? o : obj is string s ? new NSString(s) : null;

        public virtual NSObject ValueForKey(NSString key) => null;
    }

    public class NSNotification : NSObject
    {
    }

    /// <summary>Keeps the observers (nothing in the stand-in posts the notifications the program observes).</summary>
    public class NSNotificationCenter : NSObject
    {
        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        private readonly List<Observer> observers = new List<Observer>();

        private sealed class Observer : NSObject
        {
            internal string Name;
            internal Action<NSNotification> Notify;
            internal NSObject From;
        }

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject fromObject)
        {
            var o = new Observer { Name = aName?.ToString(), Notify = notify, From = fromObject };
            lock (observers) observers.Add(o);
            return o;
        }

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify) => AddObserver(aName, notify, null);

        public void RemoveObserver(NSObject observer)
        {
            lock (observers) observers.Remove(observer as Observer);
        }
    }

    public class NSThread : NSObject
    {
        private static readonly ConditionalWeakTable<Thread, NSThread> threads = new ConditionalWeakTable<Thread, NSThread>();

        public static NSThread Current => threads.GetValue(Thread.CurrentThread, _ => new NSThread());

        /// <summary>The main loop's thread; before any loop runs, the first thread that used the stand-in.</summary>
        public static NSThread MainThread => threads.GetValue(MainLoop.MainThread, _ => new NSThread());
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Class)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }

        public string Selector { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : ExportAttribute
    {
        public ActionAttribute(string selector) : base(selector) { }
    }
}
