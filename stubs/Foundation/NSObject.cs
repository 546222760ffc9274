// Stand-in for the macOS framework Foundation: NSObject keeps a handle until Dispose and hands work to the
// stand-in's main loop.
using System;
using System.Threading;
using ObjCRuntime;

namespace Foundation
{
    public class NSObject : IDisposable, INativeObject
    {
        private static long lastHandle;
        private NativeHandle handle = new NativeHandle((IntPtr)Interlocked.Increment(ref lastHandle));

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
    }

    public class NSNotification : NSObject
    {
    }
}
