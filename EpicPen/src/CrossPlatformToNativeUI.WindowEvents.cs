/*
 * Function objects here connect an EPWindow to the cross-platform Window<NSKey> model by taking
 * the shape F# code expects: FSharpFunc subclasses, or plain classes whose Invoke method is bound
 * to a delegate. For each native window event (backing properties, will-close, did-become-key,
 * did-resign-key) there is a matching set of types: a subscriber and an unsubscriber that add or
 * remove a given EventHandler, a handler factory that wraps a curried F# callback in a new
 * EventHandler through an adapter, and a reaction that pushes state into a BehaviorSubject or into
 * the window's observables. The other types convert points between flipped screen space and window
 * space, move the window, switch the application's activation policy, run work on the main thread,
 * and set click-through. Stateful types take what they capture through their constructor and keep
 * it in public fields. Stateless ones share one static Instance.
 */
using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using static CrossPlatformUI;
using EpicPenUI;

public static partial class CrossPlatformToNativeUI
{
    public static partial class NativeUI
    {
        #region Key state

        /// <summary>
        /// Prepends two false flags to a (keys, key) pair: ([A; B], C) becomes (false, false, [A;
        /// B], C). No flag is ever set to true here, and the same array reference is passed
        /// through.
        /// </summary>
        internal sealed class KeyStateTupleMapper : FSharpFunc<Tuple<NSKey[], NSKey>, Tuple<bool, bool, NSKey[], NSKey>>
        {
            internal KeyStateTupleMapper()
            {
            }

            public override Tuple<bool, bool, NSKey[], NSKey> Invoke(Tuple<NSKey[], NSKey> tupledArg)
            {
                return new Tuple<bool, bool, NSKey[], NSKey>(false, false, tupledArg.Item1, tupledArg.Item2);
            }

            /// <summary>
            /// One shared instance is enough because the mapper has no fields.
            /// </summary>
            internal static readonly KeyStateTupleMapper Instance = new KeyStateTupleMapper();
        }

        #endregion

        #region Window events

        /// <summary>
        /// Adds the given delegate to DidChangeBackingProperties and returns null, which is how F#
        /// represents the Unit value. Detaching later needs the same delegate instance passed to
        /// BackingPropertiesUnsubscriber.
        /// </summary>
        internal sealed class BackingPropertiesSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal BackingPropertiesSubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidChangeBackingProperties += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Removing a delegate only works when it is the same instance that was added. A second
        /// EventHandler built by the factory for the same callback does not match, so removing it
        /// leaves the first one attached.
        /// </summary>
        internal sealed class BackingPropertiesUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal BackingPropertiesUnsubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidChangeBackingProperties -= eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Holds a curried F# callback (sender, then args) and exposes it as a two-argument method,
        /// so it can be bound to an EventHandler.
        /// </summary>
        internal sealed class BackingPropertiesCallbackAdapter
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public BackingPropertiesCallbackAdapter(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object delegateArg0, EventArgs delegateArg1)
            {
                // InvokeFast passes both arguments in one step if the callback supports
                // two-argument invocation. Otherwise it applies sender first and then args to the
                // function that returns.
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, delegateArg0, delegateArg1);
            }
        }

        /// <summary>
        /// Every call creates a new adapter and a new EventHandler. Calling it twice with the same
        /// callback therefore gives two delegates that are not equal, so the caller must keep the
        /// one it subscribed.
        /// </summary>
        internal sealed class BackingPropertiesHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal BackingPropertiesHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new BackingPropertiesCallbackAdapter(callback).Invoke);
            }

            internal static readonly BackingPropertiesHandlerFactory Instance = new BackingPropertiesHandlerFactory();
        }

        /// <summary>
        /// Ignores the event arguments and reads the window's current BackingScaleFactor when the
        /// event fires. If the factor reads 2.0, subscribers of windowScale receive 2.0.
        /// </summary>
        internal sealed class WindowScaleUpdater : FSharpFunc<EventArgs, Unit>
        {
            public EPWindow nwindow;
            public BehaviorSubject<double> windowScale;

            internal WindowScaleUpdater(EPWindow nwindow, BehaviorSubject<double> windowScale)
            {
                this.nwindow = nwindow;
                this.windowScale = windowScale;
            }

            public override Unit Invoke(EventArgs a)
            {
                windowScale.OnNext(nwindow.BackingScaleFactor);
                return null;
            }
        }

        // converts a point in flipped screen space to the window's local space
        internal sealed class ScreenToWindowPointConverter : FSharpFunc<Point, Point>
        {
            /// <summary>
            /// Window whose frame sets the origin of the local coordinates.
            /// </summary>
            public EPWindow nwindow;

            internal ScreenToWindowPointConverter(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Point Invoke(Point point)
            {
                // A zero handle means no native window backs this object, so the point is returned
                // unchanged rather than offset by a frame that has no meaning.
                if (nwindow.Handle != NativeHandle.Zero)
                {
                    // CGRect.Bottom is Y plus Height, which is the window's top edge in the
                    // bottom-up native system. Converting it gives the top edge in flipped space.
                    // For example, with Frame.X 100 and topLeftY 50, the point (130, 80) becomes
                    // (30, 30).
                    double topLeftY = CrossPlatformToNativeUI.nativeScreenSpaceToFlippedScreenSpace(nwindow.Frame.Bottom);

                    return new Point(point.X - nwindow.Frame.X, point.Y - topLeftY);
                }

                return point;
            }
        }

        // takes (height, (width, (topLeft, screen id))) and moves the window there unless the mouse is down
        internal sealed class WindowFrameSetter : FSharpFunc<Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<Point, FSharpOption<string>>>>, Unit>
        {
            public EPWindow nwindow;

            internal WindowFrameSetter(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            /// <summary>
            /// The tuple nests as (height, (width, (topLeft, screen id))), and the screen id is
            /// never read here.
            /// </summary>
            public override Unit Invoke(Tuple<FSharpOption<double>, Tuple<FSharpOption<double>, Tuple<Point, FSharpOption<string>>>> tupledArg)
            {
                FSharpOption<double> height = tupledArg.Item1;
                FSharpOption<double> width = tupledArg.Item2.Item1;
                Point topLeft = tupledArg.Item2.Item2.Item1;

                // A missing height or width becomes 0, which gives a frame with zero size on that
                // axis rather than keeping the current size.
                double heightValue = height != null ? height.Value : 0d;
                double widthValue = width != null ? width.Value : 0d;

                // The native origin is the bottom-left corner, so the frame's Y is the window's
                // bottom edge: topLeft.Y plus height in flipped space, converted to native space.
                // For topLeft (10, 20) and height 300, the converter receives 320.
                double bottomY = CrossPlatformToNativeUI.flippedScreenSpaceToNativeScreenSpace(topLeft.Y + heightValue);
                CGRect frame = new CGRect(topLeft.X, bottomY, widthValue, heightValue);

                // While isMouseDown holds, the new frame is dropped, not queued. A frame sent
                // during a press is lost unless it is sent again after release.
                if (!nwindow.isMouseDown.Value)
                {
                    // The second argument asks AppKit to redraw the window after the frame
                    // changes.
                    nwindow.SetFrame(frame, true);
                }
                return null;
            }
        }

        /// <summary>
        /// Keeps the point and drops the optional screen id, so a (topLeft, screen id) pair can
        /// feed code that needs only the point.
        /// </summary>
        internal sealed class TopLeftPointSelector : FSharpFunc<Tuple<Point, FSharpOption<string>>, Point>
        {
            internal TopLeftPointSelector()
            {
            }

            public override Point Invoke(Tuple<Point, FSharpOption<string>> topLeft)
            {
                return topLeft.Item1;
            }

            internal static readonly TopLeftPointSelector Instance = new TopLeftPointSelector();
        }

        /// <summary>
        /// Switches the application's activation policy depending on whether this window is on the
        /// active Space. The notification argument is not read.
        /// </summary>
        internal sealed class ActiveSpaceActivationHandler
        {
            public EPWindow nwindow;

            public ActiveSpaceActivationHandler(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            internal void Invoke(NSNotification notification)
            {
                if (!nwindow.IsOnActiveSpace)
                {
                    // With the accessory policy the application has no Dock icon or menu bar of
                    // its own. Unhiding without activation keeps its windows shown without taking
                    // focus from the frontmost application.
                    NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Accessory;
                    NSApplication.SharedApplication.UnhideWithoutActivation();
                    return;
                }
                // Back on the active Space, the regular policy is restored.
                NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
            }
        }

        /// <summary>
        /// Unlike WindowScaleUpdater, pushes the scale it is given rather than reading it from a
        /// window.
        /// </summary>
        internal sealed class WindowScaleObserver : FSharpFunc<double, Unit>
        {
            public BehaviorSubject<double> windowScale;

            internal WindowScaleObserver(BehaviorSubject<double> windowScale)
            {
                this.windowScale = windowScale;
            }

            public override Unit Invoke(double scale)
            {
                windowScale.OnNext(scale);
                return null;
            }
        }

        /// <summary>
        /// Binds an F# unit-to-unit function to an Action. Null is passed because it is the F# Unit
        /// value.
        /// </summary>
        internal sealed class UnitFuncInvoker
        {
            public FSharpFunc<Unit, Unit> func;

            public UnitFuncInvoker(FSharpFunc<Unit, Unit> func)
            {
                this.func = func;
            }

            internal void Invoke()
            {
                func.Invoke(null);
            }
        }

        /// <summary>
        /// Wraps the F# function in an Action so InvokeOnMainThread can run it on the main thread
        /// through the window.
        /// </summary>
        internal sealed class MainThreadInvoker : FSharpFunc<FSharpFunc<Unit, Unit>, Unit>
        {
            public EPWindow nwindow;

            internal MainThreadInvoker(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(FSharpFunc<Unit, Unit> func)
            {
                nwindow.InvokeOnMainThread(new Action(new UnitFuncInvoker(func).Invoke));
                return null;
            }
        }

        /// <summary>
        /// Makes the window key and brings it to the front, passing the application delegate as the
        /// sender.
        /// </summary>
        internal sealed class KeyWindowOrderer : FSharpFunc<Unit, Unit>
        {
            public NSApplicationDelegate appDelegate;
            public EPWindow nwindow;

            internal KeyWindowOrderer(NSApplicationDelegate appDelegate, EPWindow nwindow)
            {
                this.appDelegate = appDelegate;
                this.nwindow = nwindow;
            }

            public override Unit Invoke(Unit unitVar0)
            {
                nwindow.MakeKeyAndOrderFront(appDelegate);
                return null;
            }
        }

        internal sealed class WindowCloser : FSharpFunc<Unit, Unit>
        {
            public EPWindow nwindow;

            internal WindowCloser(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(Unit unitVar)
            {
                nwindow.Close();
                return null;
            }
        }

        /// <summary>
        /// Same pattern as the backing-properties subscriber, applied to WillClose: the delegate
        /// passed here must also be the one given to WillCloseUnsubscriber.
        /// </summary>
        internal sealed class WillCloseSubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal WillCloseSubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.WillClose += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Removal matches by delegate instance, so pass the same EventHandler that
        /// WillCloseSubscriber attached.
        /// </summary>
        internal sealed class WillCloseUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal WillCloseUnsubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.WillClose -= eventDelegate;
                return null;
            }
        }

        internal sealed class WillCloseCallbackAdapter
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public WillCloseCallbackAdapter(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object delegateArg0, EventArgs delegateArg1)
            {
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, delegateArg0, delegateArg1);
            }
        }

        /// <summary>
        /// Like the backing-properties factory, each call returns a new EventHandler around a new
        /// WillCloseCallbackAdapter.
        /// </summary>
        internal sealed class WillCloseHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal WillCloseHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new WillCloseCallbackAdapter(callback).Invoke);
            }

            internal static readonly WillCloseHandlerFactory Instance = new WillCloseHandlerFactory();
        }

        // signals the close, disposes the window's subscriptions and its child views
        internal sealed class WindowClosingHandler : FSharpFunc<EventArgs, Unit>
        {
            /// <summary>
            /// A ref cell rather than a list, so entries added after this handler is built are
            /// still seen when the window closes.
            /// </summary>
            public FSharpRef<FSharpList<IDisposable>> dispList;
            public Window<NSKey> win;
            public EPWindow nwindow;

            internal WindowClosingHandler(FSharpRef<FSharpList<IDisposable>> dispList, Window<NSKey> win, EPWindow nwindow)
            {
                this.dispList = dispList;
                this.win = win;
                this.nwindow = nwindow;
            }

            /// <summary>
            /// The closed signal is raised before the subscription list is disposed and before
            /// the child views are removed, so observers of closed still see a live window and its
            /// views.
            /// </summary>
            public override Unit Invoke(EventArgs args)
            {
                // Null is the F# Unit value, so this raises closed with no payload.
                win.closed.OnNext(null);
                InkWindow.Mac.disposeAndClear(dispList);
                // Child views of the content view are removed and disposed after the
                // subscriptions, so their teardown cannot trigger handlers from the list.
                DisposeUtils.RemoveAndDisposeChildSubViews(nwindow.ContentView);
                return null;
            }
        }

        /// <summary>
        /// Attaches a delegate to DidBecomeKey. Detaching later needs the same delegate instance
        /// passed to DidBecomeKeyUnsubscriber.
        /// </summary>
        internal sealed class DidBecomeKeySubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal DidBecomeKeySubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidBecomeKey += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Removal matches by delegate instance, so pass the same EventHandler that
        /// DidBecomeKeySubscriber attached.
        /// </summary>
        internal sealed class DidBecomeKeyUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal DidBecomeKeyUnsubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidBecomeKey -= eventDelegate;
                return null;
            }
        }

        internal sealed class DidBecomeKeyCallbackAdapter
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public DidBecomeKeyCallbackAdapter(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object delegateArg0, EventArgs delegateArg1)
            {
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, delegateArg0, delegateArg1);
            }
        }

        /// <summary>
        /// Each call builds a new adapter and EventHandler around the callback, so the caller must
        /// keep the returned delegate to detach it later.
        /// </summary>
        internal sealed class DidBecomeKeyHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal DidBecomeKeyHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new DidBecomeKeyCallbackAdapter(callback).Invoke);
            }

            internal static readonly DidBecomeKeyHandlerFactory Instance = new DidBecomeKeyHandlerFactory();
        }

        /// <summary>
        /// Ignores the event arguments and pushes true into win.active. DeactivatedStateSetter
        /// pushes false, so the two together track key status.
        /// </summary>
        internal sealed class ActivatedStateSetter : FSharpFunc<EventArgs, Unit>
        {
            public Window<NSKey> win;

            internal ActivatedStateSetter(Window<NSKey> win)
            {
                this.win = win;
            }

            public override Unit Invoke(EventArgs args)
            {
                win.active.OnNext(true);
                return null;
            }
        }

        /// <summary>
        /// Attaches a delegate to DidResignKey. Detaching later needs the same delegate instance
        /// passed to DidResignKeyUnsubscriber.
        /// </summary>
        internal sealed class DidResignKeySubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal DidResignKeySubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidResignKey += eventDelegate;
                return null;
            }
        }

        /// <summary>
        /// Removal matches by delegate instance, so pass the same EventHandler that
        /// DidResignKeySubscriber attached.
        /// </summary>
        internal sealed class DidResignKeyUnsubscriber : FSharpFunc<EventHandler, Unit>
        {
            public EPWindow nwindow;

            internal DidResignKeyUnsubscriber(EPWindow nwindow)
            {
                this.nwindow = nwindow;
            }

            public override Unit Invoke(EventHandler eventDelegate)
            {
                nwindow.DidResignKey -= eventDelegate;
                return null;
            }
        }

        internal sealed class DidResignKeyCallbackAdapter
        {
            public FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback;

            public DidResignKeyCallbackAdapter(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object delegateArg0, EventArgs delegateArg1)
            {
                FSharpFunc<object, EventArgs>.InvokeFast<Unit>(callback, delegateArg0, delegateArg1);
            }
        }

        /// <summary>
        /// Each call builds a new adapter and EventHandler around the callback, so the caller must
        /// keep the returned delegate to detach it later.
        /// </summary>
        internal sealed class DidResignKeyHandlerFactory : FSharpFunc<FSharpFunc<object, FSharpFunc<EventArgs, Unit>>, EventHandler>
        {
            internal DidResignKeyHandlerFactory()
            {
            }

            public override EventHandler Invoke(FSharpFunc<object, FSharpFunc<EventArgs, Unit>> callback)
            {
                return new EventHandler(new DidResignKeyCallbackAdapter(callback).Invoke);
            }

            internal static readonly DidResignKeyHandlerFactory Instance = new DidResignKeyHandlerFactory();
        }

        /// <summary>
        /// Pushes false into win.active whenever the event fires, with no check of the current
        /// value, so repeated events repeat the signal.
        /// </summary>
        internal sealed class DeactivatedStateSetter : FSharpFunc<EventArgs, Unit>
        {
            public Window<NSKey> win;

            internal DeactivatedStateSetter(Window<NSKey> win)
            {
                this.win = win;
            }

            public override Unit Invoke(EventArgs args)
            {
                win.active.OnNext(false);
                return null;
            }
        }

        #endregion

        #region Window Methods and Properties

        /// <summary>
        /// When clickThrough is true, the window lets mouse events pass through to whatever lies
        /// beneath it.
        /// </summary>
        internal sealed class ClickThroughSetter : FSharpFunc<bool, Unit>
        {
            public Window<NSKey> win;
            public EPWindow nwindow;

            internal ClickThroughSetter(Window<NSKey> win, EPWindow nwindow)
            {
                this.win = win;
                this.nwindow = nwindow;
            }

            public override Unit Invoke(bool clickThrough)
            {
                // The flag is read on every call rather than captured once. While it holds, the
                // request is ignored and IgnoresMouseEvents keeps its previous value whether true
                // or false.
                if (!win.dontSetClickThroughOSX.Value)
                {
                    nwindow.IgnoresMouseEvents = clickThrough;
                }
                return null;
            }
        }

        internal sealed partial class TopMostModeHandler : FSharpFunc<TopMostMode, Unit>
        {
            public EPWindow nwindow;
        }

        #endregion
    }
}
