/*
 * Applies a cross-platform window and content description to AppKit through small function
 * objects, each holding references to the native window or view it acts on and doing one job when
 * invoked. The window objects set the level, the style, the title and the DidMove subscriptions,
 * and they test screens either with isMainScreen or by whether the window's centre lies on them.
 * The refresh objects recompute screen-edge distances through updateScreenEdgeDist. The content
 * objects build child NSViews through absContentNSView, sized against a parent frame, then add,
 * replace or detach them, report the scroll offset and size border views. None holds state beyond
 * its captured references, and each Unit-returning Invoke returns null, which is how F# represents
 * unit.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AppKit;
using static CrossPlatformUI;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static partial class CrossPlatformToNativeUI
{
    public static partial class NativeUI
    {
        internal sealed partial class TopMostModeHandler : FSharpFunc<TopMostMode, Unit>
        {
            /// <summary>
            /// Keeps the window whose level the handler changes each time it is invoked with a new
            /// mode.
            /// </summary>
            [DebuggerNonUserCode]
            internal TopMostModeHandler(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(TopMostMode mode)
            {
                NSWindowLevel level;
                // Status maps to Status level and ScreenSaver to ScreenSaver level. Normal and any
                // other tag fall back to Normal level.
                switch (mode.Tag)
                {
                    case TopMostMode.Tags.Status:
                        level = NSWindowLevel.Status;
                        break;
                    case TopMostMode.Tags.ScreenSaver:
                        level = NSWindowLevel.ScreenSaver;
                        break;
                    default:
                        level = NSWindowLevel.Normal;
                        break;
                }
                // Setting Level takes effect at once on the live window, so calling this again
                // with the same mode is harmless.
                nwindow.Level = level;
                // Returning null stands for F# unit; every Unit-returning Invoke in this file does
                // the same.
                return null;
            }
        }

        [Serializable]
        internal sealed class WindowStyleApplier : FSharpFunc<Style, Unit>
        {
            /// <summary>
            /// The window whose chrome is switched between the two looks; it is set once in the
            /// constructor.
            /// </summary>
            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal WindowStyleApplier(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(Style s)
            {
                // Standard gives a titled, closable, movable, opaque window with a shadow. Every
                // other style gives a borderless, transparent, fixed, shadowless window.
                if (!(s.Tag == Style.Tags.Standard))
                {
                    nwindow.TitleVisibility = NSWindowTitleVisibility.Hidden;
                    // Borderless replaces the whole mask, so no title bar, close button or resize
                    // edge is left on the window.
                    nwindow.StyleMask = NSWindowStyle.Borderless;
                    nwindow.TitlebarAppearsTransparent = true;
                    nwindow.IsOpaque = false;
                    nwindow.MovableByWindowBackground = false;
                    // Both ways of moving are turned off, by the background and by the system, so
                    // the overlay stays where the code puts it.
                    nwindow.IsMovable = false;
                    nwindow.HasShadow = false;
                }
                else
                {
                    nwindow.TitleVisibility = NSWindowTitleVisibility.Visible;
                    // The mask has only Titled and Closable, so even the standard window has no
                    // resize edge and no minimize button.
                    nwindow.StyleMask = NSWindowStyle.Titled | NSWindowStyle.Closable;
                    nwindow.TitlebarAppearsTransparent = false;
                    nwindow.IsOpaque = true;
                    // Turning this on together with IsMovable lets the user drag the window by any
                    // background area, not only its title bar.
                    nwindow.MovableByWindowBackground = true;
                    nwindow.IsMovable = true;
                    nwindow.HasShadow = true;
                }
                return null;
            }
        }

        [Serializable]
        internal sealed class TitleSetter : FSharpFunc<string, Unit>
        {
            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal TitleSetter(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(string title)
            {
                // The title is passed to AppKit unchanged, with no trimming or defaulting.
                nwindow.Title = title;
                return null;
            }
        }

        [Serializable]
        internal sealed class MainScreenPredicate : FSharpFunc<NSScreen, bool>
        {
            /// <summary>
            /// A single shared instance is enough because the predicate captures nothing.
            /// </summary>
            internal static readonly MainScreenPredicate Instance = new MainScreenPredicate();

            [DebuggerNonUserCode]
            internal MainScreenPredicate()
            {
            }

            public override bool Invoke(NSScreen nsScreen)
            {
                // Returns whatever isMainScreen decides for this screen; no other test is made
                // here.
                return isMainScreen(nsScreen);
            }
        }

        [Serializable]
        internal sealed class WindowOnScreenPredicate : FSharpFunc<NSScreen, bool>
        {
            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal WindowOnScreenPredicate(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override bool Invoke(NSScreen screen)
            {
                // Tests only the centre of the window frame, so a window that straddles two
                // screens counts as being on the one holding its midpoint. For example, X 100 and
                // Width 800 give a centre x of 500.
                return screen.Frame.Contains(new CoreGraphics.CGPoint(x: nwindow.Frame.X + nwindow.Frame.Width / 2.0, y: nwindow.Frame.Y + nwindow.Frame.Height / 2.0));
            }
        }

        [Serializable]
        internal sealed class MainScreenSelector : FSharpFunc<NSScreen, bool>
        {
            /// <summary>
            /// A shared instance holding no state; like MainScreenPredicate, it returns
            /// isMainScreen's answer.
            /// </summary>
            internal static readonly MainScreenSelector Instance = new MainScreenSelector();

            [DebuggerNonUserCode]
            internal MainScreenSelector()
            {
            }

            public override bool Invoke(NSScreen nsScreen)
            {
                return isMainScreen(nsScreen);
            }
        }

        [Serializable]
        internal sealed class DidMoveSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal DidMoveSubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                // Subscribing adds the handler to the window's DidMove event, so a handler added
                // twice fires twice per move.
                nwindow.DidMove += eventDelegate;
                return null;
            }
        }

        [Serializable]
        internal sealed class DidMoveUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal DidMoveUnsubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                // Removal only works with the very same EventHandler instance that was added. A
                // new one from EventHandlerFactory wraps a new forwarder object, compares unequal
                // and leaves the old subscription in place.
                nwindow.DidMove -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Turns an F# curried callback of the form sender then args into a method with the
        /// two-argument shape that a .NET EventHandler needs.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class CallbackEventForwarder
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public CallbackEventForwarder(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object delegateArg0, EventArgs delegateArg1)
            {
                // InvokeFast hands both arguments to the curried function in one call, so no
                // partial application is built for each event.
                FSharpFunc<object, EventArgs>.InvokeFast(this.callback, delegateArg0, delegateArg1);
            }
        }

        [Serializable]
        internal sealed class EventHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal static readonly EventHandlerFactory Instance = new EventHandlerFactory();

            [DebuggerNonUserCode]
            internal EventHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                // Each call makes a new forwarder and delegate, so callers must keep the returned
                // handler if they later want to unsubscribe it.
                return new EventHandler(new CallbackEventForwarder(callback).Invoke);
            }
        }

        /// <summary>
        /// Binds the cross-platform window and its native window so that a plain event can trigger
        /// the edge-distance update.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class WindowRefreshHandler
        {
            public Window<NSKey> win;

            public EPWindow nwindow;

            /// <summary>
            /// Both references are kept for the object's whole lifetime, and every firing works on
            /// this same pair.
            /// </summary>
            public WindowRefreshHandler(Window<NSKey> win, EPWindow nwindow)
            {
                this.win = win;
                this.nwindow = nwindow;
            }

            internal void Invoke(EventArgs e)
            {
                // The event args are ignored; every firing recomputes the screen-edge
                // distances of the same window pair.
                updateScreenEdgeDist(win, nwindow, null);
            }
        }

        /// <summary>
        /// Does the same work as WindowRefreshHandler but takes Unit, so it can be driven by an F#
        /// unit-typed callback instead of an event.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class WindowRefreshTrigger
        {
            public Window<NSKey> win;

            public EPWindow nwindow;

            public WindowRefreshTrigger(Window<NSKey> win, EPWindow nwindow)
            {
                this.win = win;
                this.nwindow = nwindow;
            }

            internal void Invoke(Unit unit)
            {
                // Recomputes the window's screen-edge distances with the same arguments as the
                // event-driven variant.
                updateScreenEdgeDist(win, nwindow, null);
            }
        }

        /// <summary>
        /// Replaces everything in the window's content view with one freshly built view each time
        /// new content arrives.
        /// </summary>
        [Serializable]
        internal sealed class ContentViewReplacer : FSharpFunc<Content<NSKey, NSImage>, Unit>
        {
            public NSApplicationDelegate appDelegate;

            public Window<NSKey> win;

            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal ContentViewReplacer(NSApplicationDelegate appDelegate, Window<NSKey> win, EPWindow nwindow)
            {
                this.appDelegate = appDelegate;
                this.win = win;
                this.nwindow = nwindow;
            }

            public override Unit Invoke(Content<NSKey, NSImage> child)
            {
                // Takes the subviews of the content view as they are now, before any are removed.
                var x = nwindow.ContentView.Subviews;
                if (x == null)
                {
                    // A null subview array makes the method throw here, before anything is removed
                    // or added.
                    throw new ArgumentNullException("array");
                }
                for (int index = 0; index < x.Length; index = index + 1)
                {
                    var v = x[index];
                    // Each old subview is detached and then disposed, so the views this object
                    // removes must not be used again afterwards.
                    v.RemoveFromSuperview();
                    v.Dispose();
                }
                // The new child is sized against the window frame at this moment and gets the
                // window pair, so nested content can reach its window.
                nwindow.ContentView.AddSubview((NSView)absContentNSView(child, appDelegate, FSharpOption<CoreGraphics.CGRect>.Some(nwindow.Frame), FSharpOption<Window<NSKey>>.Some(win), FSharpOption<EPWindow>.Some(nwindow)));
                return null;
            }
        }

        /// <summary>
        /// Holds the container so that its loaded signal can be raised later from a parameterless
        /// action.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class LoadedNotifier
        {
            public Container<NSKey, NSImage> container;

            public LoadedNotifier(Container<NSKey, NSImage> container)
            {
                this.container = container;
            }

            internal void Invoke()
            {
                // Pushes null, the F# unit value, to the container's loaded subject so that its
                // subscribers learn loading is done.
                this.container.loaded.OnNext(null);
            }
        }

        [Serializable]
        internal sealed class MainThreadDispatcher : FSharpFunc<Unit, FSharpAsync<Unit>>
        {
            public Container<NSKey, NSImage> container;

            public EPWindow nwindow;

            [DebuggerNonUserCode]
            internal MainThreadDispatcher(Container<NSKey, NSImage> container, EPWindow nwindow)
            {
                this.container = container;
                this.nwindow = nwindow;
            }

            public override FSharpAsync<Unit> Invoke(Unit unitVar)
            {
                // The loaded notification is handed to the window's main thread, since UI
                // subscribers expect AppKit's thread.
                this.nwindow.InvokeOnMainThread(new Action(new LoadedNotifier(this.container).Invoke));
                // Returns an empty async that does no work of its own; the only side effect is the
                // main-thread call above.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }
        }

        [Serializable]
        internal sealed class ShapeSubjectSelector
            : FSharpFunc<Content<NSKey, NSImage>, Tuple<Shape, System.Reactive.Subjects.Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>>>
        {
            internal static readonly ShapeSubjectSelector Instance = new ShapeSubjectSelector();

            [DebuggerNonUserCode]
            internal ShapeSubjectSelector()
            {
            }

            public override Tuple<Shape, System.Reactive.Subjects.Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>>
                Invoke(Content<NSKey, NSImage> child)
            {
                // Only the ContentShape case is accepted. Any other content throws
                // MatchFailureException, so callers must pass shape content only.
                if (child.Tag == Content<NSKey, NSImage>.Tags.ContentShape)
                {
                    var contentShape = (Content<NSKey, NSImage>.ContentShape)child;
                    // Pairs the shape with its animation subject so that callers can push
                    // animation tuples for that shape.
                    return new Tuple<Shape, System.Reactive.Subjects.Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>>(contentShape.Item1, contentShape.Item2);
                }
                throw new MatchFailureException("/Users/runner/work/1/s/MelriTra.Mac/CrossPlatformUIToNative.fs", 1590, 22);
            }
        }

        [Serializable]
        internal sealed class NoOpShapeHandler
            : FSharpFunc<Tuple<Shape, System.Reactive.Subjects.Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>>, Unit>
        {
            /// <summary>
            /// A shared stateless instance for callers that must pass a shape handler but want
            /// nothing done.
            /// </summary>
            internal static readonly NoOpShapeHandler Instance = new NoOpShapeHandler();

            [DebuggerNonUserCode]
            internal NoOpShapeHandler()
            {
            }

            public override Unit Invoke(
                Tuple<Shape, System.Reactive.Subjects.Subject<Tuple<AnimationType, FSharpOption<double>, double, FSharpOption<TimeSpan>, TimeSpan, AnimationEase, FSharpOption<FSharpFunc<Unit, Unit>>>>>
                    shape)
            {
                // Ignores the shape and its subject completely and only returns unit.
                return null;
            }
        }

        /// <summary>
        /// Builds a child NSView sized against the bare view's current frame and passes the
        /// optional window pair through unchanged.
        /// </summary>
        [Serializable]
        internal sealed class ContentViewFactory : FSharpFunc<Content<NSKey, NSImage>, NSView>
        {
            public NSApplicationDelegate appDelegate;

            public FSharpOption<Window<NSKey>> window;

            public FSharpOption<EPWindow> nwindow;

            public EPView.EPBareView view;

            [DebuggerNonUserCode]
            internal ContentViewFactory(
                NSApplicationDelegate appDelegate,
                FSharpOption<Window<NSKey>> window,
                FSharpOption<EPWindow> nwindow,
                EPView.EPBareView view)
            {
                this.appDelegate = appDelegate;
                this.window = window;
                this.nwindow = nwindow;
                this.view = view;
            }

            public override NSView Invoke(Content<NSKey, NSImage> child)
            {
                // The view's Frame is read on every call, so children built after a resize see the
                // new size.
                return (NSView)absContentNSView(child, this.appDelegate, FSharpOption<CoreGraphics.CGRect>.Some(this.view.Frame), this.window, this.nwindow);
            }
        }

        [Serializable]
        internal sealed class SubviewAdder : FSharpFunc<NSView, Unit>
        {
            public EPView.EPBareView view;

            [DebuggerNonUserCode]
            internal SubviewAdder(EPView.EPBareView view)
            {
                this.view = view;
            }

            public override Unit Invoke(NSView subview)
            {
                // The subview is added on top of the existing ones; nothing already in the view is
                // removed first.
                this.view.AddSubview(subview);
                return null;
            }
        }

        [Serializable]
        internal sealed class SubviewRemover : FSharpFunc<NSView, Unit>
        {
            internal static readonly SubviewRemover Instance = new SubviewRemover();

            [DebuggerNonUserCode]
            internal SubviewRemover()
            {
            }

            public override Unit Invoke(NSView v)
            {
                // Detaches the view but does not dispose it, unlike ContentViewReplacer and
                // DocumentViewClearer, so it can still be added elsewhere.
                v.RemoveFromSuperview();
                return null;
            }
        }

        /// <summary>
        /// Forwards scroll notifications to the cross-platform scroll viewer as a vertical offset.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal sealed class ScrollOffsetNotifier
        {
            public ScrollViewer scrollViewerCP;

            public EPView.EPScrollView scrollViewer;

            public ScrollOffsetNotifier(ScrollViewer scrollViewerCP, EPView.EPScrollView scrollViewer)
            {
                this.scrollViewerCP = scrollViewerCP;
                this.scrollViewer = scrollViewer;
            }

            internal void Invoke(Foundation.NSNotification notification)
            {
                // The clip view's bounds origin moves as the content scrolls, so its top edge
                // gives the current vertical scroll position.
                this.scrollViewerCP.scrollOffset.OnNext(this.scrollViewer.ContentView.Bounds.Top);
            }
        }

        /// <summary>
        /// Like ContentViewFactory, but sizes the child against the scroll view's clip area rather
        /// than the whole scroll view.
        /// </summary>
        [Serializable]
        internal sealed class ScrollContentViewFactory : FSharpFunc<Content<NSKey, NSImage>, NSView>
        {
            public NSApplicationDelegate appDelegate;

            public FSharpOption<Window<NSKey>> window;

            public FSharpOption<EPWindow> nwindow;

            public EPView.EPScrollView scrollViewer;

            [DebuggerNonUserCode]
            internal ScrollContentViewFactory(
                NSApplicationDelegate appDelegate,
                FSharpOption<Window<NSKey>> window,
                FSharpOption<EPWindow> nwindow,
                EPView.EPScrollView scrollViewer)
            {
                this.appDelegate = appDelegate;
                this.window = window;
                this.nwindow = nwindow;
                this.scrollViewer = scrollViewer;
            }

            public override NSView Invoke(Content<NSKey, NSImage> child)
            {
                // The frame is the ContentView's, the visible area inside the scroll view, read at
                // call time.
                return (NSView)absContentNSView(child, this.appDelegate, FSharpOption<CoreGraphics.CGRect>.Some(this.scrollViewer.ContentView.Frame), this.window, this.nwindow);
            }
        }

        [Serializable]
        internal sealed class DocumentViewSetter : FSharpFunc<NSView, Unit>
        {
            public EPView.EPScrollView scrollViewer;

            [DebuggerNonUserCode]
            internal DocumentViewSetter(EPView.EPScrollView scrollViewer)
            {
                this.scrollViewer = scrollViewer;
            }

            public override Unit Invoke(NSView d)
            {
                // Setting the document view makes this view the scrolled content and replaces any
                // previous document view.
                this.scrollViewer.DocumentView = d;
                return null;
            }
        }

        [Serializable]
        internal sealed class DocumentViewClearer : FSharpFunc<NSView, Unit>
        {
            public EPView.EPScrollView scrollViewer;

            [DebuggerNonUserCode]
            internal DocumentViewClearer(EPView.EPScrollView scrollViewer)
            {
                this.scrollViewer = scrollViewer;
            }

            public override Unit Invoke(NSView v)
            {
                // Detaching the document view before disposal keeps the scroll view from holding a
                // disposed view.
                this.scrollViewer.DocumentView = null;
                v.Dispose();
                return null;
            }
        }

        [Serializable]
        internal sealed class SingleContentWrapper : FSharpFunc<Content<NSKey, NSImage>, Content<NSKey, NSImage>[]>
        {
            internal static readonly SingleContentWrapper Instance = new SingleContentWrapper();

            [DebuggerNonUserCode]
            internal SingleContentWrapper()
            {
            }

            public override Content<NSKey, NSImage>[] Invoke(Content<NSKey, NSImage> c)
            {
                // Returns a new one-element array on each call, so callers may change it without
                // affecting one another.
                return new Content<NSKey, NSImage>[1] { c };
            }
        }

        [Serializable]
        internal sealed class BorderSizeSetter : FSharpFunc<Tuple<FSharpOption<double>, FSharpOption<double>>, Unit>
        {
            public EPRectangleView borderView;

            [DebuggerNonUserCode]
            internal BorderSizeSetter(EPRectangleView borderView)
            {
                this.borderView = borderView;
            }

            public override Unit Invoke(Tuple<FSharpOption<double>, FSharpOption<double>> tupledArg)
            {
                // Height comes first in the tuple and width second; swapping them would give the
                // view transposed sizes.
                FSharpOption<double> height = tupledArg.Item1;
                FSharpOption<double> width = tupledArg.Item2;
                var frame = this.borderView.Frame;
                // A missing width or height becomes zero, which leaves the view with no visible
                // extent in that direction.
                frame.Width = new NFloat((width == null) ? 0.0 : width.Value);
                frame.Height = new NFloat((height == null) ? 0.0 : height.Value);
                // The frame is a value copy, so it must be written back for the new size to take
                // effect.
                this.borderView.Frame = frame;
                return null;
            }
        }

        [Serializable]
        internal sealed partial class BorderLayoutUpdater : FSharpFunc<Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<double, double, double, double>>>, Unit>
        {
            /// <summary>
            /// Used only when the width or height is missing; in that case it must be Some, because
            /// None is null and reading Value would throw.
            /// </summary>
            public FSharpOption<CoreGraphics.CGRect> parentFrame;

            public EPView.EPBareView borderInnerView;

            [DebuggerNonUserCode]
            internal BorderLayoutUpdater(FSharpOption<CoreGraphics.CGRect> parentFrame, EPView.EPBareView borderInnerView)
            {
                this.parentFrame = parentFrame;
                this.borderInnerView = borderInnerView;
            }

            /// <summary>
            /// The inner view sits at (left, top). Explicit sizes lose both border edges, e.g. width
            /// 100 with left 4 and right 6 gives an inner width of 90; without an explicit height the
            /// fallback takes the parent height less the top and bottom border.
            /// </summary>
            public override Unit Invoke(Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<double, double, double, double>>> t)
            {
                // The nested tuple unpacks as height, width, then the four border widths in the
                // order left, top, right, bottom.
                var (height, (width, (left, top, right, bottom))) = t;
                var frame = borderInnerView.Frame;
                frame.X = new NFloat(left);
                frame.Y = new NFloat(top);
                // Nothing clamps the result, so borders wider than the size give a negative width.
                // For example, width 5 with left 4 and right 6 gives -5.
                frame.Width = width != null ? new NFloat(width.Value - left - right) : parentFrame.Value.Width - new NFloat(left) - new NFloat(right);
                frame.Height = height != null ? new NFloat(height.Value - top - bottom) : parentFrame.Value.Height - new NFloat(top) - new NFloat(bottom);
                // Writing the frame copy back moves and resizes the inner view in one step.
                borderInnerView.Frame = frame;
                return null;
            }
        }
    }
}
