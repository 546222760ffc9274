/*
 * Models a value that is either a native window or an EP view, and provides small function objects
 * that act on that value. ViewOrWindow is a two-case union: Window is tag 0 and wraps an NSWindow,
 * and View is tag 1 and wraps an IEPView. Its equality and hashing compare the case tag first and
 * then the wrapped item. The function objects capture a wrapper, or a view and a parent frame,
 * when they are built and act on it each time they are invoked. Most of them act only on the View
 * case and leave a Window untouched.
 */
using System;
using System.Collections.Generic;
using AppKit;
using static EPView;
using static CrossPlatformUI;
using CoreGraphics;
using Foundation;
using CoreAnimation;
using ObjCRuntime;
using Microsoft.FSharp.Core;

using static Microsoft.FSharp.Core.ExtraTopLevelOperators;
using System.Reactive;
using Microsoft.FSharp.Reflection;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Collections;
using static EpicPenCommonUIUtils.TransitionModule;
using Unit = Microsoft.FSharp.Core.Unit;

public static partial class CrossPlatformToNativeUI
{
    public static partial class NativeUI
    {

        /// <summary>
        /// The F# mapping attributes let F# printing and reflection treat this class as a sum type,
        /// so %A formatting shows it as a union value. Only the two nested case classes can derive
        /// from it.
        /// </summary>
        [System.Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.SumType)]
        public abstract class ViewOrWindow : IEquatable<ViewOrWindow>, System.Collections.IStructuralEquatable
        {
            /// <summary>
            /// The dynamic dependency keeps the public and non-public fields, properties and nested
            /// types of ViewOrWindow from being trimmed, since the printing and reflection paths
            /// reach them only at run time.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ViewOrWindow))]
            internal ViewOrWindow() { } // hide the default constructor so that we can control which cases are valid
            /// <summary>
            /// Builds the tag 0 case. The window is stored as given, with no null check.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 0)]
            public static ViewOrWindow NewWindow(NSWindow item) => new Window(item);
            /// <summary>
            /// Decided by a runtime type test, so it stays consistent with Tag and with the casts
            /// in Equals.
            /// </summary>
            public bool IsWindow => this is ViewOrWindow.Window;
            /// <summary>
            /// Builds the tag 1 case around the given view, as given.
            /// </summary>
            [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.UnionCase, 1)]
            public static ViewOrWindow NewView(IEPView item) => new View(item);
            public bool IsView => this is ViewOrWindow.View;
            /// <summary>
            /// Any instance that is not a View reports 0. This matches the union case indices 0 and
            /// 1 in the mapping attributes, and the equality and hash code depend on it.
            /// </summary>
            public int Tag {
                get
                {
                    int tag;

                    if (this is ViewOrWindow.View)
                        tag = 1;
                    else
                        tag = 0;
                    return tag;
                }
            }
            /// <summary>
            /// Used by the DebuggerDisplay attribute. %+0.8A prints the union structurally and
            /// limits nesting depth, so the debugger shows a short form.
            /// </summary>
            internal object __DebugDisplay()
            {
                return PrintFormatToString(new PrintfFormat<FSharpFunc<ViewOrWindow, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }
            /// <summary>
            /// Uses full structural %+A formatting, so the text shows the case name and the wrapped
            /// item.
            /// </summary>
            public override string ToString()
            {
                return PrintFormatToString(new PrintfFormat<FSharpFunc<ViewOrWindow, string>, Unit, string, string, ViewOrWindow>("%+A")).Invoke(this);
            }
            /// <summary>
            /// The hash is -1640531527 + (hash(item) + ((tag &lt;&lt; 6) + (tag &gt;&gt; 2))). For
            /// a Window, tag 0 adds nothing. For a View, tag 1 adds 64, so the same item hashes 64
            /// apart in the two cases.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp)
            {
                if (this.IsWindow)
                {
                    var _unionValue = ((ViewOrWindow.Window)this).item;
                    int num = 0;
                    // The item is hashed through the caller's comparer, so structural hashing
                    // flows into the wrapped object.
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _unionValue) + ((num << 6) + (num >> 2)));
                }
                else
                {
                    var _unionValue = ((ViewOrWindow.View)this).item;
                    int num = 1;
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, _unionValue) + ((num << 6) + (num >> 2)));
                }
            }
            /// <summary>
            /// Sealed so subclasses cannot break agreement with Equals(object). It uses F# generic
            /// equality semantics by default.
            /// </summary>
            public sealed override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);

            /// <summary>
            /// Returns false for any object that is not a ViewOrWindow, and false when the case
            /// tags differ. Otherwise it compares the two wrapped items with the given comparer.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp)
            {
                if (obj is ViewOrWindow item4)
                {
                    int tag3;

                    if (this is ViewOrWindow.View)
                        tag3 = 1;
                    else
                        tag3 = 0;
                    int tag4;

                    if (item4 is ViewOrWindow.View)
                        tag4 = 1;
                    else
                        tag4 = 0;
                    // The tags must match before the other value is cast to this value's case;
                    // otherwise that cast would throw InvalidCastException.
                    if (tag3 == tag4)
                    {
                        if (this.IsWindow)
                        {
                            var _unionValue = ((ViewOrWindow.Window)this).item;
                            var unionValue = ((ViewOrWindow.Window)item4).item;
                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _unionValue, unionValue);
                        }
                        else
                        {
                            var _unionValue = ((ViewOrWindow.View)this).item;
                            var unionValue = ((ViewOrWindow.View)item4).item;
                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, _unionValue, unionValue);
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

            /// <summary>
            /// The type pattern rejects null, so Equals(null) returns false instead of throwing.
            /// Items are compared with F# equivalence-relation generic equality rather than a
            /// supplied comparer.
            /// </summary>
            public bool Equals(ViewOrWindow obj)
            {
                if (obj is ViewOrWindow obj1)
                {
                    int tag3;

                    if (this is ViewOrWindow.View)
                        tag3 = 1;
                    else
                        tag3 = 0;
                    int tag4;

                    if (obj1 is ViewOrWindow.View)
                        tag4 = 1;
                    else
                        tag4 = 0;
                    // The tag check guards the casts below in the same way as in the comparer
                    // overload.
                    if (tag3 == tag4)
                    {
                        if (this.IsWindow)
                        {
                            var _unionValue = ((ViewOrWindow.Window)this).item;
                            var unionValue = ((ViewOrWindow.Window)obj1).item;
                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_unionValue, unionValue);
                        }
                        else
                        {
                            var _unionValue = ((ViewOrWindow.View)this).item;
                            var unionValue = ((ViewOrWindow.View)obj1).item;
                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(_unionValue, unionValue);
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

            /// <summary>
            /// Any non-ViewOrWindow, including null, gives false. Everything else goes to the typed
            /// overload.
            /// </summary>
            public sealed override bool Equals(object obj) => obj is ViewOrWindow item && Equals(item);

            /// <summary>
            /// The tag 0 case. The debugger type proxy shows only its Item.
            /// </summary>
            [System.Serializable]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            [System.Diagnostics.DebuggerTypeProxy(typeof(ViewOrWindow.WindowDebugView))]
            public class Window : ViewOrWindow
            {
                [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ViewOrWindow))] // This ensures code only referenced by the default constructor of the base class isn't trimmed incorrectly.
                internal Window(NSWindow item) : base()
                {
                    // The field is readonly, so a case value never changes which window it wraps
                    // after it is built.
                    this.item = item;
                }

                /// <summary>
                /// The field mapping marks Item as field 0 of union case 0.
                /// </summary>
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                public NSWindow Item => this.item;
                /// <summary>
                /// Hidden in the debugger so that Item, shown through the proxy, is not listed
                /// twice.
                /// </summary>
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly NSWindow item;
            }

            /// <summary>
            /// The tag 1 case. It wraps an IEPView, whose NSView is what the function objects below
            /// act on.
            /// </summary>
            [System.Serializable]
            [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
            [System.Diagnostics.DebuggerTypeProxy(typeof(ViewOrWindow.ViewDebugView))]
            public class View : ViewOrWindow
            {
                [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ViewOrWindow))] // This ensures code only referenced by the default constructor of the base class isn't trimmed incorrectly.
                internal View(IEPView item) : base()
                {
                    this.item = item;
                }

                /// <summary>
                /// Field 0 of union case 1.
                /// </summary>
                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                public IEPView Item => this.item;
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly IEPView item;
            }

            /// <summary>
            /// Debugger proxy for Window. It exposes only the wrapped window as Item.
            /// </summary>
            internal class WindowDebugView
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly ViewOrWindow.Window _obj;

                [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ViewOrWindow))] // This ensures code only referenced by the default constructor of the base class isn't trimmed incorrectly.
                public WindowDebugView(ViewOrWindow.Window obj)
                {
                    this._obj = obj;
                }

                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 0, 0)]
                public NSWindow Item => this._obj.item;
            }

            /// <summary>
            /// Debugger proxy for View. It reads the case's internal field directly.
            /// </summary>
            internal class ViewDebugView
            {
                [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
                internal readonly ViewOrWindow.View _obj;

                [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(ViewOrWindow))] // This ensures code only referenced by the default constructor of the base class isn't trimmed incorrectly.
                public ViewDebugView(ViewOrWindow.View obj)
                {
                    this._obj = obj;
                }

                [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Field, 1, 0)]
                public IEPView Item => this._obj.item;
            }
        }

        /// <summary>
        /// A function from unit to the wrapped native object as an option. It always returns Some,
        /// even when the stored item is null.
        /// </summary>
        [System.Serializable]
        internal sealed class ViewItemGetter : FSharpFunc<Unit, FSharpOption<object>>
        {
            public ViewOrWindow view;

            internal ViewItemGetter(ViewOrWindow view)
            {
                this.view = view;
            }

            public override FSharpOption<object> Invoke(Unit unitVar0)
            {
                object item;

                // Any value that is not a View is cast as a Window. A null view would fail on that
                // cast.
                if (!(view is ViewOrWindow.View))
                {
                    item = ((ViewOrWindow.Window)view).item;
                }
                else
                {
                    item = ((ViewOrWindow.View)view).item;
                }

                return new FSharpOption<object>(item);
            }
        }

        /// <summary>
        /// Writes tooltip text for a View from a (prefix, optional suffix) pair. For example,
        /// ("Pen", Some "Ctrl+P") sets "Pen\rCtrl+P", and ("Pen", None) sets "Pen".
        /// </summary>
        [System.Serializable]
        internal sealed class ToolTipUpdater : FSharpFunc<Tuple<string, FSharpOption<string>>, Unit>
        {
            public ViewOrWindow view;

            internal ToolTipUpdater(ViewOrWindow view)
            {
                this.view = view;
            }

            public override Unit Invoke(Tuple<string, FSharpOption<string>> tupledArg)
            {
                var prefix = tupledArg.Item1;
                var suffix = tupledArg.Item2;
                // Windows have no tooltip here, so the pair is ignored.
                if (view is ViewOrWindow.Window)
                {
                }
                else
                {
                    var item = ((ViewOrWindow.View)view).item;

                    // Skips views whose native handle is zero, so no property is set on a native
                    // object that is no longer there.
                    if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(item.NSView.Handle, NativeHandle.Zero))
                    {
                    }
                    else
                    {
                        var nsView = item.NSView;
                        string suffixLine;

                        if (suffix is FSharpOption<string> givenSuffix)
                        {
                            // The suffix goes on a new line, separated by a carriage return.
                            suffixLine = PrintfModule.PrintFormatToStringThen(new PrintfFormat<FSharpFunc<string, string>, Unit, string, string, string>("\r%s")).Invoke(givenSuffix.Value);
                        }
                        else
                        {
                            suffixLine = "";
                        }
                        nsView.ToolTip = prefix + suffixLine;
                        // Null is how F# represents the unit return value.
                        return null;
                    }
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Handles an optional tooltip source. None does nothing. For Some, it reads the observable
        /// from the pair and subscribes a ToolTipUpdater for the same wrapper, so every emitted
        /// pair rewrites the tooltip.
        /// </summary>
        [System.Serializable]
        internal sealed class ToolTipSubscriber : FSharpFunc<FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<NSKey, NSImage>>>, Unit>
        {
            public ViewOrWindow view;

            /// <summary>
            /// A ref cell shared with whoever built this object. The subscriptions collected in it
            /// must be disposed by that owner to stop the tooltip updates.
            /// </summary>
            public FSharpRef<FSharpList<IDisposable>> dispList;

            internal ToolTipSubscriber(ViewOrWindow view, FSharpRef<FSharpList<IDisposable>> dispList)
            {
                this.view = view;
                this.dispList = dispList;
            }

            public override Unit Invoke(FSharpOption<Tuple<IObservable<Tuple<string, FSharpOption<string>>>, Content<NSKey, NSImage>>> tooltip)
            {
                if (tooltip is null)
                {
                }
                else
                {
                    var obs = tooltip.Value.Item1;
                    // The returned IDisposable is the only handle for ending this subscription.
                    var d = FSharp.Control.Reactive.ObservableModule.subscribe(new ToolTipUpdater(view), obs);
                    // Prepends the new subscription, so the list keeps the newest first.
                    dispList.contents = FSharpList<IDisposable>.Cons(d, dispList.contents);
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Disposes the native view of a View case through DisposeUtils.DisposeEx. A Window is left
        /// alone.
        /// </summary>
        [System.Serializable]
        internal sealed class ViewDisposer : FSharpFunc<Unit, Unit>
        {
            public ViewOrWindow view;

            internal ViewDisposer(ViewOrWindow view)
            {
                this.view = view;
            }

            public override Unit Invoke(Unit unitVar0)
            {
                if (!(view is ViewOrWindow.Window))
                {
                    var item = ((ViewOrWindow.View)view).item;
                    // The cast requires the IEPView implementation to be an NSView subclass;
                    // otherwise it throws InvalidCastException.
                    DisposeUtils.DisposeEx((NSView)item);
                    return null;
                }
                return null;
            }
        }

        /// <summary>
        /// Sets the native Identifier on either case. None becomes an empty string, so passing None
        /// clears an identifier set earlier.
        /// </summary>
        [System.Serializable]
        internal sealed class IdentifierSetter : FSharpFunc<FSharpOption<string>, Unit>
        {
            public ViewOrWindow view;

            internal IdentifierSetter(ViewOrWindow view)
            {
                this.view = view;
            }

            public override Unit Invoke(FSharpOption<string> name)
            {
                if (!(view is ViewOrWindow.Window))
                {
                    var item = ((ViewOrWindow.View)view).item;
                    string identifier;

                    if (name is FSharpOption<string> givenName)
                    {
                        identifier = givenName.Value;
                    }
                    else
                    {
                        identifier = "";
                    }
                    item.NSView.Identifier = identifier;
                    return null;
                }
                else
                {
                    var win = ((ViewOrWindow.Window)view).item;
                    // Set the window name
                    string identifier;

                    if (name is FSharpOption<string> givenName)
                    {
                        identifier = givenName.Value;
                    }
                    else
                    {
                        identifier = "";
                    }
                    win.Identifier = identifier;
                    return null;
                }
            }
        }

        /// <summary>
        /// Maps a point to the content under it. None means a Window, no hit at all, or a hit on
        /// the view itself rather than on a descendant.
        /// </summary>
        [System.Serializable]
        internal sealed class HitTestContentFinder : FSharpFunc<Point, FSharpOption<Content<NSKey, NSImage>>>
        {
            public ViewOrWindow view;

            internal HitTestContentFinder(ViewOrWindow view)
            {
                this.view = view;
            }

            public override FSharpOption<Content<NSKey, NSImage>> Invoke(Point pos)
            {
                if (!(view is ViewOrWindow.Window))
                {
                    var item = ((ViewOrWindow.View)view).item;
                    // The point is passed to HitTest as given, with no coordinate conversion.
                    var v = item.NSView.HitTest(new CGPoint(pos.X, pos.Y));

                    // A hit on the wrapped view itself is treated as empty background, so only
                    // descendants give content.
                    if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic(v, item.NSView))
                    {
                        return null;
                    }

                    if (v is null)
                    {
                        return null;
                    }
                    // Search up to see if we can find a CP item at that location...
                    EPBareView ep = CrossPlatformToNativeUI.NativeUI.FindCanvasAncestor(v);
                    // The content is read with Value, so the found ancestor must hold Some content
                    // at this point.
                    var cpContent = ((IEPView)ep).CPContent.Value;
                    return new FSharpOption<Content<NSKey, NSImage>>(cpContent);
                }

                return null;
            }
        }

        /// <summary>
        /// Resizes a view from an optional (height, width) pair; note the height comes first. For a
        /// missing dimension it uses the captured parent frame. For example, with a 800x600 parent,
        /// (None, Some 200) gives a width of 200 and a height of 600.
        /// </summary>
        [System.Serializable]
        internal sealed class FrameSizeUpdater : FSharpFunc<Tuple<FSharpOption<double>, FSharpOption<double>>, Unit>
        {
            /// <summary>
            /// The parent frame is captured when this object is built, so later changes to the
            /// parent are not reflected.
            /// </summary>
            public CoreGraphics.CGRect parentFrame;

            public IEPView view;

            internal FrameSizeUpdater(CoreGraphics.CGRect parentFrame, IEPView view)
            {
                this.parentFrame = parentFrame;
                this.view = view;
            }

            public override Unit Invoke(Tuple<FSharpOption<double>, FSharpOption<double>> tupledArg)
            {
                var heightOption = tupledArg.Item1;
                var widthOption = tupledArg.Item2;
                // CGRect is a struct, so this is a copy. The size is changed on the copy and must
                // be assigned back to take effect.
                var frame = view.NSView.Frame;
                // This variable holds the parent width for the width fallback and is reused for
                // the parent height below.
                double parentSize = parentFrame.Width;
                double width;

                if (widthOption is FSharpOption<double> givenWidth)
                {
                    width = givenWidth.Value;
                }
                else
                {
                    width = parentSize;
                }

                frame.Width = new NFloat(width);
                parentSize = parentFrame.Height;
                double height;

                if (heightOption is FSharpOption<double> givenHeight)
                {
                    height = givenHeight.Value;
                }
                else
                {
                    height = parentSize;
                }

                frame.Height = new NFloat(height);
                // Writing the whole frame back applies both sizes in one assignment.
                view.NSView.Frame = frame;
                return null;
            }
        }

        [System.Serializable]
        internal sealed partial class MarginPositionSetter : FSharpFunc<Tuple<Tuple<double, double, double, double>, Tuple<double, double, double, double>>, Unit>
        {
            /// <summary>
            /// This stores the wrapper that the margins are applied to. Each tuple holds four
            /// doubles.
            /// </summary>
            public ViewOrWindow view;

            /// <summary>
            /// Stores the given wrapper reference as is, with no case check and no null check.
            /// </summary>
            internal MarginPositionSetter(ViewOrWindow view)
            {
                this.view = view;
            }
        }

    }
}
