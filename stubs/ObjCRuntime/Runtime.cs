// Stand-in for the macOS framework ObjCRuntime (no Objective-C runtime here): a selector is its name, and
// Runtime.GetNSObject finds the object behind a handle among the stand-in's native objects.
using System;
using Foundation;

namespace ObjCRuntime
{
    public class Selector
    {
        public Selector(string name) { Name = name; }

        public string Name { get; }
    }

    public static class Runtime
    {
        /// <summary>The NSObject with this handle; a CGColor's handle gives an NSObject that holds the colour.</summary>
        public static NSObject GetNSObject(NativeHandle ptr)
        {
            var found = NativeObjects.Find(ptr);
            return found as NSObject ?? (found == null ? null : new NSValue(found));
        }
    }

    /// <summary>A native (non-NSObject) object of the stand-in (CGColor, CGPath, CGImage, CGContext): a handle that is non-zero until Dispose.</summary>
    public abstract class NativeObject : INativeObject, IDisposable
    {
        private NativeHandle handle;

        protected NativeObject() { handle = NativeObjects.New(this); }

        public NativeHandle Handle => handle;

        public void Dispose()
        {
            NativeObjects.Forget(handle);
            handle = NativeHandle.Zero;
        }
    }
}
