/*
 * Declares the Carbon, IOKit, CoreFoundation, CoreGraphics, ApplicationServices and
 * ServiceManagement entry points that the Mac code calls through P/Invoke. It also declares the
 * two 8-byte structs with fixed layout and the callback delegate that those calls pass to native
 * code. Event constants, a launchd domain string, a shared mutable key cell and the build record
 * are exposed as getters that read fields of StartupValues, so their values are set outside these
 * classes. Two helpers turn a four-character code or a pointer into text.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using CoreFoundation;

namespace EpicPen.Mac
{
    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static class Native
    {
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static CFString kSMDomainUserLaunchd
        {
            // Returns the CFString stored in StartupValues without building anything, so every
            // read yields whatever that field holds.
            get
            {
                return StartupValues.pe;
            }
        }

        
        /// <summary>
        /// Turns a 32-bit four-character code into a four-letter string, most significant byte
        /// first, on a little-endian host. For example, 0x41424344 gives bytes
        /// [0x44,0x43,0x42,0x41], and reversing them yields "ABCD". On a big-endian host
        /// BitConverter already puts the high byte first, so the reversal would give "DCBA".
        /// </summary>
        public static string convertFourCharCodeToStr(uint fourcc)
        {
            var bytes = BitConverter.GetBytes(fourcc);
            if (bytes == null) { throw new ArgumentNullException("array"); }
            char[] chars = new char[bytes.Length];
            // Each byte is widened to a char one for one, so values 0x80 to 0xFF become the
            // Latin-1 characters with those code points rather than being decoded as UTF-8.
            for (var i = 0; i < chars.Length; i++) chars[i] = (char) bytes[i];
            return new string(ArrayModule.Reverse(chars));
        }
        
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static uint kEventParamDirectObject
        {
            // Like the other constant getters here, this returns a field of StartupValues and does
            // no work of its own.
            get
            {
                return StartupValues.pf;
            }
        }

        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static uint typeEventHotKeyID
        {
            get
            {
                return StartupValues.pg;
            }
        }

        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static uint kEventClassKeyboard
        {
            get
            {
                return StartupValues.ph;
            }
        }

        /// <summary>
        /// Formats the pointer as exactly 16 uppercase hex digits padded with zeros, so 0x1F
        /// becomes "000000000000001F" whether the process is 32-bit or 64-bit.
        /// </summary>
        public static string pointerToStr(IntPtr p)
        {
            return p.ToInt64().ToString("X16");
        }

        /// <summary>
        /// Matches the Carbon event handler callback: the next handler in the chain, the event and
        /// the user data pointer, returning an OSStatus as int. After NewEventHandlerUPP wraps an
        /// instance, managed code must keep that delegate reachable for as long as native code can
        /// call it, or the garbage collector may reclaim it.
        /// </summary>
        [Serializable]
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.ObjectType)]
        public delegate int MacOSEventHandler(IntPtr nextHandler, IntPtr theEvent, IntPtr userData);
        
/// <summary>
/// Mirrors Carbon's EventTypeSpec: two 32-bit fields at offsets 0 and 4 for 8 bytes in all, so an
/// array of these can be marshalled straight into InstallEventHandler's type list.
/// </summary>
[Serializable]
[StructLayoutAttribute(LayoutKind.Explicit), StructAttribute, CompilationMappingAttribute(SourceConstructFlags.ObjectType)]
public struct EventTypeSpec : IEquatable<EventTypeSpec>, global::System.Collections.IStructuralEquatable, global::System.IComparable<EventTypeSpec>, global::System.IComparable, global::System.Collections.IStructuralComparable
{
    [FieldOffset(0), DefaultValue]
    public uint EventClass;
    [FieldOffset(4), DefaultValue]
    public uint EventKind;
    /// <summary>
    /// Orders by EventClass first and uses EventKind only on a tie. The expression
    /// (left&gt;right?1:0)-(left&lt;right?1:0) yields -1, 0 or 1 without subtracting the unsigned
    /// values, which could wrap. For example, class 5 against class 3 returns 1 before the kinds
    /// are looked at.
    /// </summary>
    public int CompareTo(EventTypeSpec obj)
    {
        Int32 result;
        UInt32 left = EventClass;
        UInt32 right = obj.EventClass;
        result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
        if (result < 0) { return result; }
        else
        {
            if (result > 0) { return result; }
            else
            {
                left = EventKind;
                right = obj.EventKind;
                return (left > right ? 1 : 0) - (left < right ? 1 : 0);
            }
        }
    }
    /// <summary>
    /// The unboxing cast throws InvalidCastException for any other boxed type and
    /// NullReferenceException for null.
    /// </summary>
    public int CompareTo(object obj)
    {
        return this.CompareTo((EventTypeSpec)obj);
    }
    /// <summary>
    /// Gives the same ordering as the typed CompareTo. The comparer argument has no effect because
    /// both fields are plain integers.
    /// </summary>
    public int CompareTo(object obj, global::System.Collections.IComparer comp)
    {
        var other = (EventTypeSpec)obj;
        Int32 result;
        UInt32 left = EventClass;
        UInt32 right = other.EventClass;
        result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
        if (result < 0) { return result; }
        else
        {
            if (result > 0) { return result; }
            else
            {
                left = EventKind;
                right = other.EventKind;
                return (left > right ? 1 : 0) - (left < right ? 1 : 0);
            }
        }
    }
    /// <summary>
    /// Folds EventKind in first and then EventClass, adding the constant -1640531527 (0x9E3779B9 as
    /// a signed int) with shift mixing at each step. The order of the two steps matters to the
    /// result, but equal structs always hash alike because both inputs are the same fields Equals
    /// compares.
    /// </summary>
    public int GetHashCode(global::System.Collections.IEqualityComparer comp)
    {
        Int32 acc = 0;
        // With acc at 0 and EventKind 0, this step gives exactly -1640531527. The casts and
        // additions wrap silently in the default unchecked context.
        acc = -1640531527 + ((int)EventKind + ((acc << 6) + (acc >> 2)));
        acc = -1640531527 + ((int)this.EventClass + ((acc << 6) + (acc >> 2)));
        return acc;
    }
    public override int GetHashCode()
    {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }
    /// <summary>
    /// Returns false rather than throwing when obj is null or another type; otherwise both fields
    /// must match.
    /// </summary>
    public bool Equals(object obj, global::System.Collections.IEqualityComparer comp)
    {
        bool result;
        if (obj is EventTypeSpec) { var other = (EventTypeSpec)obj; result = this.EventClass == other.EventClass && EventKind == other.EventKind; }
        else
        {
            result = false;
        }
        return result;
    }
    public bool Equals(EventTypeSpec obj)
    {
        return this.EventClass == obj.EventClass && EventKind == obj.EventKind;
    }
    /// <summary>
    /// Delegates to the typed Equals after an 'is' check, so boxed comparisons agree with unboxed
    /// ones.
    /// </summary>
    public override bool Equals(object obj)
    {
        bool result;
        if (obj is EventTypeSpec) { var other = (EventTypeSpec)obj; result = Equals(other); }
        else
        {
            result = false;
        }
        return result;
    }
}
        
        
/// <summary>
/// Mirrors Carbon's EventHotKeyID, a signature and an id packed into 8 bytes. It is passed by value
/// to RegisterEventHotKey so the hot key can be recognised when its event arrives.
/// </summary>
[Serializable]
[StructLayoutAttribute(LayoutKind.Explicit), StructAttribute, CompilationMappingAttribute(SourceConstructFlags.ObjectType)]
public struct EventHotKeyID : IEquatable<EventHotKeyID>, global::System.Collections.IStructuralEquatable, global::System.IComparable<EventHotKeyID>, global::System.IComparable, global::System.Collections.IStructuralComparable
{
    [FieldOffset(0), DefaultValue]
    public uint signature;
    [FieldOffset(4), DefaultValue]
    public uint id;
    /// <summary>
    /// Orders by signature and then by id, with the same overflow-free -1/0/1 pattern as
    /// EventTypeSpec.
    /// </summary>
    public int CompareTo(EventHotKeyID obj)
    {
        Int32 result;
        UInt32 left = signature;
        UInt32 right = obj.signature;
        result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
        if (result < 0) { return result; }
        else
        {
            if (result > 0) { return result; }
            else
            {
                left = id;
                right = obj.id;
                return (left > right ? 1 : 0) - (left < right ? 1 : 0);
            }
        }
    }
    public int CompareTo(object obj)
    {
        return this.CompareTo((EventHotKeyID)obj);
    }
    public int CompareTo(object obj, global::System.Collections.IComparer comp)
    {
        var other = (EventHotKeyID)obj;
        Int32 result;
        UInt32 left = signature;
        UInt32 right = other.signature;
        result = (left > right ? 1 : 0) - (left < right ? 1 : 0);
        if (result < 0) { return result; }
        else
        {
            if (result > 0) { return result; }
            else
            {
                left = id;
                right = other.id;
                return (left > right ? 1 : 0) - (left < right ? 1 : 0);
            }
        }
    }
    /// <summary>
    /// Mixes id first and then signature, in the same way as EventTypeSpec's hash. Two IDs that
    /// differ only in which value sits in which field therefore usually hash differently.
    /// </summary>
    public int GetHashCode(global::System.Collections.IEqualityComparer comp)
    {
        Int32 acc = 0;
        acc = -1640531527 + ((int)id + ((acc << 6) + (acc >> 2)));
        acc = -1640531527 + ((int)signature + ((acc << 6) + (acc >> 2)));
        return acc;
    }
    public override int GetHashCode()
    {
        return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
    }
    public bool Equals(object obj, global::System.Collections.IEqualityComparer comp)
    {
        bool result;
        if (obj is EventHotKeyID) { var other = (EventHotKeyID)obj; result = this.signature == other.signature && this.id == other.id; }
        else
        {
            result = false;
        }
        return result;
    }
    public bool Equals(EventHotKeyID obj)
    {
        return this.signature == obj.signature && this.id == obj.id;
    }
    public override bool Equals(object obj)
    {
        bool result;
        if (obj is EventHotKeyID) { var other = (EventHotKeyID)obj; result = Equals(other); }
        else
        {
            result = false;
        }
        return result;
    }
}
        
        

        /// <summary>
        /// FSharpRef is a reference type, so callers receive the cell held in StartupValues itself.
        /// Writing its Value changes what every later reader of that same cell sees.
        /// </summary>
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static FSharpRef<uint> lastDictKeyAdded
        {
            get
            {
                return StartupValues.pi;
            }
        }


        #region Extern Methods
        
        /// <summary>
        /// options may be IntPtr.Zero or a CFDictionary handle; the result tells whether this
        /// process has accessibility trust.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXIsProcessTrustedWithOptions")]
        public static extern bool AXIsProcessTrustedWithOptions(IntPtr options);
        
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXAPIEnabled")]
        public static extern bool AXAPIEnabled();

        /// <summary>
        /// Returns an io_object handle, or 0 when nothing matches. A non-zero handle should later
        /// be passed to IOObjectRelease.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceGetMatchingService")]
        public static extern int IOServiceGetMatchingService(int masterPort, IntPtr matching);
        
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceMatching")]
        public static extern IntPtr IOServiceMatching(string s);
        
        /// <summary>
        /// Returns a new CF object that the caller owns and must release with CFRelease, or
        /// IntPtr.Zero if the property is absent.
        /// </summary>
        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegistryEntryCreateCFProperty")]
        public static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOObjectRelease")]
        public static extern int IOObjectRelease(uint o);
        
        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        public static extern void CFRelease(IntPtr obj);

        [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceClose")]
        public static extern int IOServiceClose(int service);


        /// <summary>
        /// On success (return value 0), result is filled with the value for the selector.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "Gestalt")]
        public static extern int Gestalt(int selector, ref int result);
        
        
        /// <summary>
        /// On success, outRef receives the hot key reference that UnregisterEventHotKey later
        /// needs. inTarget is usually a handle such as the one GetApplicationEventTarget returns.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "RegisterEventHotKey")]
        public static extern int RegisterEventHotKey(uint inHotKeyCode, uint inHotKeyModifiers,
            EventHotKeyID inHotKeyID, IntPtr inTarget, int inOptions, ref IntPtr outRef);

        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "UnregisterEventHotKey")]
        public static extern int UnregisterEventHotKey(IntPtr inHotKey);
        
        
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "GetEventDispatcherTarget")]
        public static extern IntPtr GetEventDispatcherTarget();
        
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "GetApplicationEventTarget")]
        public static extern IntPtr GetApplicationEventTarget();

        /// <summary>
        /// Wraps the delegate in a native callback pointer. Release it with DisposeEventHandlerUPP
        /// once the handler is no longer installed.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon", EntryPoint = "NewEventHandlerUPP")]
        public static extern IntPtr NewEventHandlerUPP(MacOSEventHandler handler);
        
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "DisposeEventHandlerUPP")]
        public static extern void DisposeEventHandlerUPP(IntPtr userUPP);
        
        
        /// <summary>
        /// Returns a CGImage the caller owns, to be released with CFRelease, or IntPtr.Zero if no
        /// image could be captured.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ApplicationServices.framework/Versions/A/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGWindowListCreateImage")]
        public static extern IntPtr CGWindowListCreateImage(CoreGraphics.CGRect screenBounds, CoreGraphics.CGWindowListOption windowOption,
            uint windowID, CoreGraphics.CGWindowImageOption imageOption);

        
        /// <summary>
        /// numTypes must equal the number of entries in typeList, because native code reads that
        /// many 8-byte EventTypeSpec records.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "InstallEventHandler")]
        public static extern int InstallEventHandler(IntPtr target, IntPtr handlerProc, int numTypes, EventTypeSpec[] typeList, IntPtr userData, IntPtr handlerRef);

        /// <summary>
        /// Passes the event on to the next handler in the chain; a MacOSEventHandler calls this
        /// with the nextHandler it was given.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "CallNextEventHandler")]
        public static extern int CallNextEventHandler(IntPtr nextHandler, IntPtr theEvent);
        
        /// <summary>
        /// outData must point to a buffer of at least inBufferSize bytes. outActualType and
        /// outActualSize report what was really written.
        /// </summary>
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "GetEventParameter")]
        public static extern int GetEventParameter(IntPtr inEvent, uint inName, uint inDesiredType, ref uint outActualType, uint inBufferSize, ref uint outActualSize, IntPtr outData);
        
        [DllImport("/System/Library/Frameworks/Carbon.framework/Versions/Current/Carbon", EntryPoint = "GetEventKind")]
        public static extern uint GetEventKind(IntPtr inEvent);


        /// <summary>
        /// aId is a CFString handle naming the login item; the result tells whether the change was
        /// accepted.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", EntryPoint = "SMLoginItemSetEnabled")]
        public static extern bool SMLoginItemSetEnabled(IntPtr aId, bool aEnabled);
        
        /// <summary>
        /// Returns a copied CFArray that the caller owns and must release with CFRelease.
        /// </summary>
        [DllImport("/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement", EntryPoint = "SMCopyAllJobDictionaries")]
        public static extern IntPtr SMCopyAllJobDictionaries(IntPtr domain);
        #endregion
    }

    [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Module)]
    public static class BuildInfo
    {
        [global::Microsoft.FSharp.Core.CompilationMappingAttribute(global::Microsoft.FSharp.Core.SourceConstructFlags.Value)]
        public static global::BuildInfoData<string, System.DateTimeOffset, string, string, EpicPenCommonUtils.ReleaseChannel, string, EpicPenCommonUtils.Product, string> buildInfo
        {
            // Returns the build record stored in StartupValues; its eight generic type arguments
            // fix the type of each field at compile time.
            get
            {
                return StartupValues.pd;
            }
        }
    }
}
