// Stand-in for the macOS framework ObjCRuntime (no Objective-C runtime here): a selector is its name; native
// objects (CGColor, CGPath, ...) have handles, and Runtime.GetNSObject wraps the one behind a handle.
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
        /// <summary>An NSObject that holds the native object (e.g. a CGColor) with this handle, or null.</summary>
        public static NSObject GetNSObject(NativeHandle ptr)
        {
            var found = NativeObjects.Find(ptr);
            return found == null ? null : new NSValue(found);
        }
    }

    /// <summary>A native (non-NSObject) object of the stand-in (CGColor, CGPath, CGImage, CGContext): a handle that is non-zero until Dispose.</summary>
    public abstract class NativeObject : INativeObject, IDisposable
    {
        private NativeHandle handle;

        protected NativeObject() { handle = NativeObjects.Keep(this); }

        public NativeHandle Handle => handle;

        public void Dispose()
        {
            NativeObjects.Forget(handle);
            handle = NativeHandle.Zero;
        }
    }
}
