/*
 * Defines the macOS-side data and startup for the app. It holds an immutable OS name-and-version
 * record with value equality, and a record that bundles a hot key's shared mutable cells with its
 * up and down handlers. It also holds part of the application delegate, which turns status-bar
 * clicks and dock reopen requests into one observable stream, and the entry point. Main
 * initialises AppKit, installs an AppDelegate built from the command-line arguments, and hands
 * control to the AppKit run loop. Ordering of MacOSInfo values is delegated to StartupValues,
 * while equality and hashing are computed here field by field.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using AppKit;
using System.IO;
using System.Collections.Generic;
using Foundation;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;

// ReSharper disable InconsistentNaming

namespace EpicPen.Mac
{


    /// <summary>
    /// Fields are set once in the constructor and exposed only through read-only properties, so an
    /// instance's hash cannot change while it sits in a dictionary or set.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.RecordType)]
    [Serializable]
    public sealed class MacOSInfo : IEquatable<Mac.MacOSInfo>, System.Collections.IStructuralEquatable, System.IComparable<Mac.MacOSInfo>, System.IComparable, System.Collections.IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly string productName;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int majorNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int minorNumber;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int patchNumber;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        [DebuggerNonUserCode]
        public string name
        {
            get
            {
                return productName;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        [DebuggerNonUserCode]
        public int majorVersion
        {
            get
            {
                return majorNumber;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        [DebuggerNonUserCode]
        public int minorVersion
        {
            get
            {
                return minorNumber;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        [DebuggerNonUserCode]
        public int patchVersion
        {
            get
            {
                return patchNumber;
            }
        }

        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Mac.MacOSInfo))]
        public MacOSInfo(string name, int majorVersion, int minorVersion, int patchVersion)
        {
            productName = name;
            majorNumber = majorVersion;
            minorNumber = minorVersion;
            patchNumber = patchVersion;
        }

        /// <summary>
        /// Uses F# structured formatting "%+A", which prints the record with its field names and
        /// values rather than only the type name.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString(new
                PrintfFormat
                <FSharpFunc<Mac.MacOSInfo, string>, Microsoft.FSharp.Core.Unit, string, string,
                    Mac.MacOSInfo>("%+A")).Invoke(this);
        }

        /// <summary>
        /// The ordering itself is decided by StartupValues.CompareMacOSInfo, called with a null
        /// third argument.
        /// </summary>
        public int CompareTo(Mac.MacOSInfo obj)
        {
            if (this == null)
            {
                if (obj == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return StartupValues.CompareMacOSInfo(this, obj, (null));
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when obj is some other type. A null obj casts to
        /// null and is passed to the typed overload.
        /// </summary>
        public int CompareTo(object obj)
        {
            return CompareTo((Mac.MacOSInfo)obj);
        }

        /// <summary>
        /// comp is not forwarded. Both the untyped obj and its cast form go to
        /// StartupValues.CompareMacOSInfoWithComparer with a null last argument, and the same cast
        /// rule as the untyped overload applies.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
            Mac.MacOSInfo other = (Mac.MacOSInfo)obj;
            if (this == null)
            {
                if (other == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return StartupValues.CompareMacOSInfoWithComparer(this, obj, other, (null));
            }
        }

        /// <summary>
        /// comp is not used. Fields are folded in the order patch, minor, major, name, and each
        /// step adds the field and a shifted mix of the running value to the constant. For example,
        /// with patch 1 the first step gives -1640531527 + 1 = -1640531526, which later steps mix
        /// further, so field order affects the result. Overflow wraps silently in the default
        /// unchecked context.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
            if (this == null)
            {
                return 0;
            }
            else
            {
                int hash = 0;
                hash = -1640531527 + (patchNumber + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (minorNumber + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (majorNumber + ((hash << 6) + (hash >> 2)));
                int nameHash;
                // A null name contributes 0 instead of throwing, keeping the hash consistent with
                // Equals, where two null names match.
                if (productName == null)
                {
                    nameHash = 0;
                }
                else
                {
                    nameHash = productName.GetHashCode();
                }

                hash = -1640531527 + (nameHash + ((hash << 6) + (hash >> 2)));
                return hash;
            }
        }

        /// <summary>
        /// Passes a comparer to the overload above, but that overload ignores it, so the result
        /// matches Equals either way.
        /// </summary>
        public override int GetHashCode()
        {
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Runs the same field-by-field test as the typed Equals, without using comp. Any obj that
        /// is not a MacOSInfo, including null, yields false.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            if (this == null)
            {
                return obj == null;
            }
            else
            {
                Mac.MacOSInfo other = obj as Mac.MacOSInfo;
                if (other != null)
                {
                    // The static string.Equals compares ordinally and case-sensitively, so names
                    // differing only in case make two instances unequal.
                    if (string.Equals(productName, other.productName))
                    {
                        if (majorNumber == other.majorNumber)
                        {
                            if (minorNumber == other.minorNumber)
                            {
                                return patchNumber == other.patchNumber;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Compares name, then major, minor and patch, stopping at the first difference. A null obj
        /// yields false.
        /// </summary>
        public bool Equals(Mac.MacOSInfo obj)
        {
            if (this == null)
            {
                return (obj == null);
            }
            else
            {
                if (obj != null)
                {
                    if (string.Equals(productName, obj.productName))
                    {
                        if (majorNumber == obj.majorNumber)
                        {
                            if (minorNumber == obj.minorNumber)
                            {
                                return patchNumber == obj.patchNumber;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Routes through the typed Equals so both overloads agree. The as-cast yields null for
        /// other types, which gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            Mac.MacOSInfo other = obj as Mac.MacOSInfo;
            if (other != null)
            {
                return Equals(other);
            }
            else
            {
                return false;
            }
        }
    }
}
namespace EpicPen.Mac
{


    /// <summary>
    /// Groups one hot key's shared mutable state with its handlers. Each FSharpRef is a cell whose
    /// contents can be replaced after construction, so every holder of the same ref sees updates
    /// even though the fields are readonly. Equals and GetHashCode are not overridden here, so
    /// instances compare by reference.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.RecordType)]
    [Serializable]
    public sealed class HotKeyManagerHotKey
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpRef<Tuple<NSKey, FSharpList<NSKey>, bool>> hotKeyBinding;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpRef<NSKey> keyRef;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpRef<NSKey[]> keysArrayRef;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpRef<bool> enabledRef;

        /// <summary>
        /// Handlers take and return F# unit, whose runtime value is null, so they are invoked with
        /// Invoke(null).
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpFunc<Unit, Unit> upHandlerFunc;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly FSharpFunc<Unit, Unit> downHandlerFunc;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        [DebuggerNonUserCode]
        public FSharpRef<Tuple<NSKey, FSharpList<NSKey>, bool>> hotKey
        {
            get
            {
                return hotKeyBinding;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        [DebuggerNonUserCode]
        public FSharpRef<NSKey> keys
        {
            get
            {
                return keyRef;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        [DebuggerNonUserCode]
        public FSharpRef<NSKey[]> keysArray
        {
            get
            {
                return keysArrayRef;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        [DebuggerNonUserCode]
        public FSharpRef<bool> enabled
        {
            get
            {
                return enabledRef;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        [DebuggerNonUserCode]
        public FSharpFunc<Unit, Unit> upHandler
        {
            get
            {
                return upHandlerFunc;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        [DebuggerNonUserCode]
        public FSharpFunc<Unit, Unit> downHandler
        {
            get
            {
                return downHandlerFunc;
            }
        }

        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Mac.HotKeyManagerHotKey))]
        public HotKeyManagerHotKey(
            FSharpRef<Tuple<NSKey, FSharpList<NSKey>, bool>> hotKey,
            FSharpRef<NSKey> keys, FSharpRef<NSKey[]> keysArray,
            FSharpRef<bool> enabled,
            FSharpFunc<Unit, Unit> upHandler, FSharpFunc<Unit, Unit> downHandler)
        {
            hotKeyBinding = hotKey;
            keyRef = keys;
            keysArrayRef = keysArray;
            enabledRef = enabled;
            upHandlerFunc = upHandler;
            downHandlerFunc = downHandler;
        }

        /// <summary>
        /// Same "%+A" structured formatting as MacOSInfo.ToString, listing each field with its
        /// value.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString(new
                PrintfFormat
                <FSharpFunc<Mac.HotKeyManagerHotKey, string>, Unit, string, string,
                    Mac.HotKeyManagerHotKey>("%+A")).Invoke(this);
        }
    }
}

namespace EpicPen.Mac
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public partial class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Command-line arguments passed in by Main when the delegate is created.
        /// </summary>
        internal string[] args;
        internal bool isProcessTrusted;

        /// <summary>
        /// Emits one unit value (null) for each status-bar click or dock reopen request, so
        /// subscribers handle both sources the same way.
        /// </summary>
        internal Subject<Unit> statusBarItemClick;
        /// <summary>
        /// Each event carries a flag, an array of NSKeys and an optional single NSKey.
        /// </summary>
        internal Subject<Tuple<bool, NSKey[], FSharpOption<NSKey>>> globalKeyListener;

        /// <summary>
        /// Curried function: given two handlers and two bool observables, it returns a function
        /// that takes a BehaviorSubject holding the key triple.
        /// </summary>
        internal FSharpFunc<Tuple<FSharpFunc<Unit, Unit>, FSharpFunc<Unit, Unit>, System.IObservable<bool>, System.IObservable<bool>>,
                FSharpFunc<BehaviorSubject<Tuple<NSKey, FSharpList<NSKey>, bool>>,
                    Unit>>
            createHotkey;
        /// <summary>
        /// The trailing colon in the selector matches an action that receives its sender. The
        /// sender is not used.
        /// </summary>
        [Action("StatusBarClicked:")]
        public void StatusBarClicked(NSObject sender)
        {
            statusBarItemClick.OnNext(null);
        }
        /// <summary>
        /// Raises the same signal as a status-bar click when the app is reopened, for example from
        /// its dock icon. Returning false tells AppKit to do nothing further for the reopen.
        /// </summary>
        public override bool ApplicationShouldHandleReopen(NSApplication sender, bool hasVisibleWindows)
        {
            statusBarItemClick.OnNext(null);

            return false;
        }

        /// <summary>
        /// name is not consulted. Any exception while reading the stream is caught and replaced by
        /// an empty NSImage, so callers receive an image object instead of an exception.
        /// </summary>
        internal NSImage imageFormatConverter<T>(T name, Stream stream)
        {
            try
            {
                return NSImage.FromStream(stream);
            }
            catch (Exception)
            {
                return new NSImage();
            }
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    public static class main
    {
        /// <summary>
        /// Startup order matters: StartupValues.Init is set first, NSApplication.Init must run
        /// before SharedApplication is read, and the delegate must be assigned before Run so launch
        /// callbacks reach it.
        /// </summary>
        [EntryPoint]
        public static int Main(string[] args)
        {
            StartupValues.Init = 0;
            AppKit.NSApplication.Init();
            AppKit.NSApplication nsApplication = AppKit.NSApplication.SharedApplication;
            // Regular policy gives the app a dock icon and menu bar, which lets dock clicks reach
            // ApplicationShouldHandleReopen.
            nsApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            nsApplication.Delegate = new AppDelegate(args);
            // Blocks while the event loop runs; 0 is returned only after the loop ends.
            nsApplication.Run();
            return 0;
        }
    }
}
