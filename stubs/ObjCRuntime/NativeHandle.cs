// Stand-in for the macOS framework ObjCRuntime (no Objective-C runtime here): a native handle is a number
// that stays non-zero until its object is disposed.
using System;

namespace ObjCRuntime
{
    public interface INativeObject
    {
        NativeHandle Handle { get; }
    }

    public readonly struct NativeHandle : IEquatable<NativeHandle>
    {
        public static readonly NativeHandle Zero = default;
        private readonly IntPtr handle;

        public NativeHandle(IntPtr handle) { this.handle = handle; }

        public IntPtr Handle => handle;

        public static implicit operator IntPtr(NativeHandle value) => value.handle;
        public static implicit operator NativeHandle(IntPtr value) => new NativeHandle(value);
        public static bool operator ==(NativeHandle left, NativeHandle right) => left.handle == right.handle;
        public static bool operator !=(NativeHandle left, NativeHandle right) => left.handle != right.handle;

        public bool Equals(NativeHandle other) => handle == other.handle;
        public override bool Equals(object obj) => obj is NativeHandle other && Equals(other);
        public override int GetHashCode() => handle.GetHashCode();
    }
}
