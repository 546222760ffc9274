/*
 * Three AppKit views (a plain NSView, an NSScrollView and an NSComboBox) turn native mouse, frame
 * and hierarchy events into pushes on the reactive subjects of an optional cross-platform
 * Container. Each view keeps its state in FSharpRef cells, and IEPView lets cross-platform code
 * read and write them. The mouse overrides pass the event to EPViewInternalUtils. That class
 * builds a MouseArgs with coordinates measured from the view's top-left corner, and a pressure for
 * tablet points. A subscriber can mark the args handled through MarkHandledFunc, and the helper's
 * boolean then decides whether the AppKit base handler also runs. Frame setters publish the new
 * size, and tracking areas are rebuilt whenever AppKit asks, so entered, exited and moved events
 * keep arriving.
 */
using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using static CrossPlatformUI;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using ObjCRuntime;
using System.Runtime.InteropServices;

public static partial class EPView
{
    /// <summary>
    /// The 0–255 channels become 0–1 components, as in NativeUI.absColToCGColor.
    /// </summary>
    public static NSColor CPColorToNSColor(Color c) => NSColor.FromRgba(new NFloat(c.R / 255.0), new NFloat(c.G / 255.0), new NFloat(c.B / 255.0), new NFloat(c.A / 255.0));

    /// <summary>
    /// General view used as a container. It is the only view here that also overrides ScrollWheel
    /// and ViewDidMoveToSuperview and offers helpers for child views and rounded corners.
    /// </summary>
    public class EPBareView : NSView, IEPView
    {
        /// <summary>
        /// When false, HitTest returns null, so clicks fall through to whatever lies behind this
        /// view.
        /// </summary>
        internal FSharpRef<bool> hitTestVisible = new FSharpRef<bool>(true);
        internal FSharpRef<bool> dragsWindow = new FSharpRef<bool>(false);

        /// <summary>
        /// Stays null (F# None) until cross-platform code sets it through IEPView.CPContainer.
        /// Every handler checks for null first and then only does the base behaviour.
        /// </summary>
        internal FSharpRef<FSharpOption<Container<NSKey, NSImage>>> cpContainer = new FSharpRef<FSharpOption<Container<NSKey, NSImage>>>(null);
        internal FSharpRef<FSharpOption<Content<NSKey, NSImage>>> cpContent = new FSharpRef<FSharpOption<Content<NSKey, NSImage>>>(null);

        /// <summary>
        /// Holds the tracking area currently installed, so updateTrackingArea can remove it before
        /// adding its replacement. It is passed as the ref cell itself so the helper can overwrite
        /// it.
        /// </summary>
        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea = new FSharpRef<FSharpOption<NSTrackingArea>>(null);

        /// <summary>
        /// A flipped view puts its origin at the top-left with y growing downward. evToArgs relies
        /// on this when it computes y.
        /// </summary>
        public override bool IsFlipped => true;

        public override void ViewDidMoveToSuperview()
        {
            base.ViewDidMoveToSuperview();
            EPViewInternalUtils.viewDidMoveToSuperview(cpContainer.contents);
        }

        public override void MouseUp(NSEvent ev)
        {
            // Base runs only when the helper returns true, which means no subscriber marked the
            // args handled.
            if (EPViewInternalUtils.mouseUp(this, cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseDown(this, cpContainer.contents, ev))
                base.MouseDown(ev);
        }

        public override void MouseEntered(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseEntered(this, cpContainer.contents, ev))
                base.MouseEntered(ev);
        }

        public override void MouseExited(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseExited(this, cpContainer.contents, ev))
                base.MouseExited(ev);
        }

        public override void MouseMoved(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseMoved(this, cpContainer.contents, ev))
                base.MouseMoved(ev);
        }

        /// <summary>
        /// Base runs first and unconditionally. mouseDragged always returns false, so the second
        /// base call below is never reached.
        /// </summary>
        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);

            if (EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        /// <summary>
        /// scrollWheel always returns true, so base always gets the event after the container has
        /// seen it.
        /// </summary>
        public override void ScrollWheel(NSEvent ev)
        {
            if (EPViewInternalUtils.scrollWheel(this, cpContainer.contents, ev))
                base.ScrollWheel(ev);
        }

        public override NSView HitTest(CGPoint p)
        {
            if (hitTestVisible.contents)
                return base.HitTest(p);
            else
                return null;
        }

        /// <summary>
        /// Reporting non-opaque makes AppKit draw the views behind this one, since its background
        /// may be transparent or its corners rounded.
        /// </summary>
        public override bool IsOpaque => false;

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();

            // A zero handle means the native object is gone, so no tracking area is installed on
            // it.
            if (this.Handle == NativeHandle.Zero)
                return;

            EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, trackingArea);
        }

        /// <summary>
        /// A click in an inactive window is delivered here as a MouseDown instead of only
        /// activating the window.
        /// </summary>
        public override bool AcceptsFirstMouse(NSEvent _) => true;

        /// <summary>
        /// Clicks on this view never drag the window around.
        /// </summary>
        public override bool MouseDownCanMoveWindow => false;

        /// <summary>
        /// Only the setter is overridden; reads use the base getter.
        /// </summary>
        public override CGRect Frame
        {
            set
            {
                base.Frame = value;

                var container = cpContainer.contents;
                if (container != null)
                {
                    // Subscribers receive width then height as two separate pushes. For example, a
                    // 200×100 frame pushes 200 to actualWidth and then 100 to actualHeight.
                    container.Value.actualWidth.OnNext(value.Width);
                    container.Value.actualHeight.OnNext(value.Height);
                }
            }
        }

        /// <summary>
        /// Explicit interface members read and write the same ref cells the overrides use, so a
        /// change made through IEPView takes effect on the next event.
        /// </summary>
        FSharpOption<Container<NSKey, NSImage>> IEPView.CPContainer { get => cpContainer.contents; set => cpContainer.contents = value; }
        FSharpOption<Content<NSKey, NSImage>> IEPView.CPContent { get => cpContent.contents; set => cpContent.contents = value; }

        bool IEPView.HitTestVisible { get => hitTestVisible.contents; set => hitTestVisible.contents = value; }
        bool IEPView.DragsWindow { get => dragsWindow.contents; set => dragsWindow.contents = value; }

        NSView IEPView.NSView => this;
        void IEPView.SpecialDispose() => this.Dispose();

        /// <summary>
        /// Adds the child above the subviews already there.
        /// </summary>
        public void AddChildOnTop(NSView child) => new CrossPlatformToNativeUI.NativeUI.SubviewAdder(this).Invoke(child);

        /// <summary>
        /// Rounds the corners by half the width, so a square view shows as a circle.
        /// </summary>
        public void drawEllipse(FSharpOption<double> width) => new CrossPlatformToNativeUI.NativeUI.HalfCornerRadiusSetter(this).Invoke(width);

        /// <summary>
        /// The value of a Rectangle content is the corner radius of its view.
        /// </summary>
        public void setCornerRadius(double cornerRadius) => new CrossPlatformToNativeUI.NativeUI.CornerRadiusSetter(this).Invoke(cornerRadius);
    }

    /// <summary>
    /// Same event bridging as EPBareView. It has no ScrollWheel or ViewDidMoveToSuperview override,
    /// so scrolling stays with NSScrollView, and its tracking-area update has no handle check.
    /// </summary>
    public class EPScrollView : NSScrollView, IEPView
    {
        internal FSharpRef<bool> hitTestVisible = new FSharpRef<bool>(true);
        internal FSharpRef<bool> dragsWindow = new FSharpRef<bool>(false);

        internal FSharpRef<FSharpOption<Container<NSKey, NSImage>>> cpContainer = new FSharpRef<FSharpOption<Container<NSKey, NSImage>>>(null);
        internal FSharpRef<FSharpOption<Content<NSKey, NSImage>>> cpContent = new FSharpRef<FSharpOption<Content<NSKey, NSImage>>>(null);

        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea = new FSharpRef<FSharpOption<NSTrackingArea>>(null);

        public override bool IsFlipped => true;

        public override void MouseUp(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseUp(this, cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseDown(this, cpContainer.contents, ev))
                base.MouseDown(ev);
        }

        public override void MouseEntered(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseEntered(this, cpContainer.contents, ev))
                base.MouseEntered(ev);
        }

        public override void MouseExited(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseExited(this, cpContainer.contents, ev))
                base.MouseExited(ev);
        }

        public override void MouseMoved(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseMoved(this, cpContainer.contents, ev))
                base.MouseMoved(ev);
        }

        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);

            if (EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        public override NSView HitTest(CGPoint p)
        {
            if (hitTestVisible.contents)
                return base.HitTest(p);
            else
                return null;
        }

        public override bool IsOpaque => false;

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();

            // The tracking area is installed on the scroll view itself, not on its document view.
            EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, trackingArea);
        }

        public override bool AcceptsFirstMouse(NSEvent _) => true;

        public override bool MouseDownCanMoveWindow => false;

        public override CGRect Frame
        {
            set
            {
                base.Frame = value;

                var container = cpContainer.contents;
                if (container != null)
                {
                    container.Value.actualWidth.OnNext(value.Width);
                    container.Value.actualHeight.OnNext(value.Height);
                }
            }
        }

        FSharpOption<Container<NSKey, NSImage>> IEPView.CPContainer { get => cpContainer.contents; set => cpContainer.contents = value; }
        FSharpOption<Content<NSKey, NSImage>> IEPView.CPContent { get => cpContent.contents; set => cpContent.contents = value; }

        bool IEPView.HitTestVisible { get => hitTestVisible.contents; set => hitTestVisible.contents = value; }
        bool IEPView.DragsWindow { get => dragsWindow.contents; set => dragsWindow.contents = value; }

        NSView IEPView.NSView => this;
        void IEPView.SpecialDispose() => this.Dispose();
    }

    /// <summary>
    /// Combo box with the same bridging as EPScrollView, letting the container observe pointer
    /// events over the control.
    /// </summary>
    public class EPComboBox : NSComboBox, IEPView
    {
        internal FSharpRef<bool> hitTestVisible = new FSharpRef<bool>(true);
        internal FSharpRef<bool> dragsWindow = new FSharpRef<bool>(false);

        internal FSharpRef<FSharpOption<Container<NSKey, NSImage>>> cpContainer = new FSharpRef<FSharpOption<Container<NSKey, NSImage>>>(null);
        internal FSharpRef<FSharpOption<Content<NSKey, NSImage>>> cpContent = new FSharpRef<FSharpOption<Content<NSKey, NSImage>>>(null);

        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea = new FSharpRef<FSharpOption<NSTrackingArea>>(null);

        public override bool IsFlipped => true;

        public override void MouseUp(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseUp(this, cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseDown(this, cpContainer.contents, ev))
                base.MouseDown(ev);
        }

        public override void MouseEntered(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseEntered(this, cpContainer.contents, ev))
                base.MouseEntered(ev);
        }

        public override void MouseExited(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseExited(this, cpContainer.contents, ev))
                base.MouseExited(ev);
        }

        public override void MouseMoved(NSEvent ev)
        {
            if (EPViewInternalUtils.mouseMoved(this, cpContainer.contents, ev))
                base.MouseMoved(ev);
        }

        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);

            if (EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        public override NSView HitTest(CGPoint p)
        {
            if (hitTestVisible.contents)
                return base.HitTest(p);
            else
                return null;
        }

        public override bool IsOpaque => false;

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();

            EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, trackingArea);
        }

        public override bool AcceptsFirstMouse(NSEvent _) => true;

        public override bool MouseDownCanMoveWindow => false;

        public override CGRect Frame
        {
            set
            {
                base.Frame = value;

                var container = cpContainer.contents;
                if (container != null)
                {
                    container.Value.actualWidth.OnNext(value.Width);
                    container.Value.actualHeight.OnNext(value.Height);
                }
            }
        }

        FSharpOption<Container<NSKey, NSImage>> IEPView.CPContainer { get => cpContainer.contents; set => cpContainer.contents = value; }
        FSharpOption<Content<NSKey, NSImage>> IEPView.CPContent { get => cpContent.contents; set => cpContent.contents = value; }

        bool IEPView.HitTestVisible { get => hitTestVisible.contents; set => hitTestVisible.contents = value; }
        bool IEPView.DragsWindow { get => dragsWindow.contents; set => dragsWindow.contents = value; }

        NSView IEPView.NSView => this;
        void IEPView.SpecialDispose() => this.Dispose();
    }

    public static partial class EPViewInternalUtils
    {
        /// <summary>
        /// Compared against NSEvent.Subtype to tell pen points from ordinary mouse events.
        /// </summary>
        const int TabletPointSubtype = 1;

        /// <summary>
        /// Walks the F# list head by head using default equality. An empty list gives false.
        /// </summary>
        internal static bool IsTabletEventType<T>(T e, FSharpList<T> eventTypes)
        {
            while (!eventTypes.IsEmpty)
            {
                if (EqualityComparer<T>.Default.Equals(e, eventTypes.Head))
                    return true;

                eventTypes = eventTypes.Tail;
            }

            return false;
        }

        /// <summary>
        /// Same linear membership test as IsTabletEventType; evToArgs uses this one.
        /// </summary>
        internal static bool IsPointerEventType<T>(T e, FSharpList<T> eventTypes)
        {
            while (!eventTypes.IsEmpty)
            {
                if (EqualityComparer<T>.Default.Equals(e, eventTypes.Head))
                    return true;

                eventTypes = eventTypes.Tail;
            }

            return false;
        }

        /// <summary>
        /// Returns stylusPoints as None when pressure is None, otherwise as one point carrying that
        /// pressure. The handled cell is wrapped so a subscriber calling markHandled changes the
        /// caller's flag.
        /// </summary>
        internal static MouseArgs BuildMouseArgs(FSharpOption<float> pressure, double x, double y, bool leftMouseDown, FSharpRef<bool> handled)
        {
            var point = new Point(x, y);

            FSharpOption<StylusPoint[]> stylusPoints =
                pressure == null
                    ? null
                    : FSharpOption<StylusPoint[]>.Some(new[] { new StylusPoint(point, pressure.Value) });

            return new MouseArgs(point, stylusPoints, leftMouseDown, new MarkHandledFunc(handled));
        }

        public static MouseArgs evToArgs(NSView @this, FSharpRef<bool> handled, NSEvent ev)
        {
            bool isTabletPoint;
            // The && evaluates Subtype only for the four listed types. If reading type or subtype
            // throws, the event counts as a plain mouse event.
            try
            {
                isTabletPoint =
                    IsPointerEventType(ev.Type, ListModule.OfArray(new[] { NSEventType.MouseMoved, NSEventType.LeftMouseDragged, NSEventType.LeftMouseDown, NSEventType.LeftMouseUp }))
                    && ev.Subtype == TabletPointSubtype;
            }
            catch (Exception)
            {
                isTabletPoint = false;
            }

            // Only tablet points carry pressure. Its presence is what routes args to stylusMove.
            FSharpOption<float> pressure = isTabletPoint ? FSharpOption<float>.Some(ev.Pressure) : null;

            // A null target view converts the bounds into window coordinates, giving the view's
            // position in the window.
            var frameInWindow = @this.ConvertRectToView(@this.Bounds, null);

            // The pressed-button bitmask must equal exactly 1. Left alone gives true; left and
            // right together (3) gives false.
            var leftMouseDown = (int)NSEvent.CurrentPressedMouseButtons == 1;

            // Window y grows upward, so y is flipped against the frame height. For example, height
            // 100, converted origin y 50 and event y 130 give 130 − 50 = 80 from the bottom, then
            // 100 − 80 = 20 from the top.
            return BuildMouseArgs(
                pressure,
                ev.LocationInWindow.X - frameInWindow.X,
                @this.Frame.Height - (ev.LocationInWindow.Y - frameInWindow.Y),
                leftMouseDown,
                handled);
        }

        /// <summary>
        /// Returns false in every case, so handled marks from subscribers do not affect whether
        /// base runs.
        /// </summary>
        public static bool mouseDragged(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev)
        {
            var handled = new FSharpRef<bool>(false);

            if (cpContainer != null)
            {
                var container = cpContainer.Value;

                // No args are built unless mouseMove has observers and the event location, converted
                // into this view's coordinates, lies within Bounds.
                if (container.mouseMove.HasObservers && @this.Bounds.Contains(@this.ConvertPointFromView(ev.LocationInWindow, null)))
                {
                    var args = evToArgs(@this, handled, ev);

                    // For a tablet point, the same args instance goes to stylusMove first and then
                    // to mouseMove.
                    if (args.pressure != null)
                        container.stylusMove.OnNext(args);

                    container.mouseMove.OnNext(args);
                }
            }

            return false;
        }

        public static void viewDidMoveToSuperview(FSharpOption<Container<NSKey, NSImage>> cpContainer)
        {
            // The container learns that its native view has been placed in (or taken out of) a
            // view hierarchy.
            if (cpContainer != null)
                cpContainer.Value.loaded.OnNext(null);
        }

        /// <summary>
        /// Pushes the event to the container's subject. The result is true, so the caller passes the
        /// event on to base, unless a subscriber marked it handled.
        /// </summary>
        internal static bool raise(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev, Func<Container<NSKey, NSImage>, System.Reactive.Subjects.Subject<MouseArgs>> subject)
        {
            // A fresh handled cell per event means a mark never carries over to the next event.
            var handled = new FSharpRef<bool>(false);
            if (cpContainer != null)
                subject(cpContainer.Value).OnNext(evToArgs(@this, handled, ev));
            // With no container nothing is pushed, handled stays false and base runs.
            return !handled.contents;
        }

        /// <summary>
        /// These four share raise and differ only in which subject they pick. Entered maps to
        /// mouseEnter and exited to mouseLeave.
        /// </summary>
        public static bool mouseDown(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev) => raise(@this, cpContainer, ev, c => c.mouseDown);

        public static bool mouseUp(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev) => raise(@this, cpContainer, ev, c => c.mouseUp);

        public static bool mouseEntered(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev) => raise(@this, cpContainer, ev, c => c.mouseEnter);

        public static bool mouseExited(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev) => raise(@this, cpContainer, ev, c => c.mouseLeave);

        /// <summary>
        /// As in mouseDragged, a tablet point reaches stylusMove before mouseMove.
        /// </summary>
        public static bool mouseMoved(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev)
        {
            // Unlike mouseDragged, args are built without checking for observers or bounds, and
            // the result honours the handled mark.
            var handled = new FSharpRef<bool>(false);
            if (cpContainer != null)
            {
                var args = evToArgs(@this, handled, ev);
                if (args.pressure != null)
                    cpContainer.Value.stylusMove.OnNext(args);
                cpContainer.Value.mouseMove.OnNext(args);
            }
            return !handled.contents;
        }

        public static bool scrollWheel(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, NSEvent ev)
        {
            // Only the vertical delta is forwarded; horizontal scrolling is not published.
            if (cpContainer != null)
                cpContainer.Value.mouseWheel.OnNext(ev.ScrollingDeltaY);
            return true;
        }

        /// <summary>
        /// Replaces the view's tracking area with one over its visible rect, so it gets entered,
        /// exited and moved events.
        /// </summary>
        public static void updateTrackingArea(NSView @this, FSharpOption<Container<NSKey, NSImage>> cpContainer, FSharpRef<FSharpOption<NSTrackingArea>> trackingArea)
        {
            // Removing the previous area first keeps repeated calls from stacking tracking areas
            // on the view.
            if (trackingArea.contents != null)
                @this.RemoveTrackingArea(trackingArea.contents.Value);
            // InVisibleRect makes AppKit follow the visible rect and ignore the Bounds passed
            // here. ActiveAlways delivers events even when the window is not key.
            var area = new NSTrackingArea(@this.Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.MouseMoved | NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.InVisibleRect, @this, null);
            @this.AddTrackingArea(area);
            // Remembered so the next call can remove this exact area.
            trackingArea.contents = FSharpOption<NSTrackingArea>.Some(area);
        }

        /// <summary>
        /// Subclasses FSharpFunc so F# subscribers can call it as an ordinary unit-to-unit function
        /// to mark an event handled.
        /// </summary>
        internal sealed class MarkHandledFunc : FSharpFunc<Unit, Unit>
        {
            public FSharpRef<bool> handled;

            internal MarkHandledFunc(FSharpRef<bool> handled)
            {
                this.handled = handled;
            }

            public override Unit Invoke(Unit _)
            {
                handled.contents = true;
                // Null is the runtime value of F# unit.
                return null;
            }
        }
    }

    /// <summary>
    /// Lets cross-platform code attach a container and content, set flags, reach the native view
    /// and dispose it without knowing which concrete view class it holds.
    /// </summary>
    public interface IEPView
    {
        FSharpOption<Container<NSKey, NSImage>> CPContainer { get; set; }
        FSharpOption<Content<NSKey, NSImage>> CPContent { get; set; }

        bool HitTestVisible { get; set; }
        bool DragsWindow { get; set; }

        /// <summary>
        /// Each implementation returns itself, for adding to a native view hierarchy.
        /// </summary>
        NSView NSView { get; }
        /// <summary>
        /// The implementations shown simply call Dispose on the native view.
        /// </summary>
        void SpecialDispose();
    }
}
