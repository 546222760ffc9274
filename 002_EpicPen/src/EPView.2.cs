using System;
using System.Linq;
using AppKit;
using Microsoft.FSharp.Core;
using System.Reactive;
using System.Reactive.Subjects;
using CoreGraphics;
using System.Reactive.Linq;
using CrossPlatformUI;
using System.Diagnostics;

[CompilationMapping(SourceConstructFlags.Module)]
static public class EPView
{
    /// <summary>
    /// Native view that hands mouse, wheel and size changes to the cross-platform Container held in
    /// cpContainer. The FSharpRef fields are mutable cells read and written through the IEPView
    /// properties.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class EPNSView : NSView, EPView.IEPView
    {
        internal FSharpRef<bool> hitTestVisible;
        internal FSharpRef<bool> dragsWindow;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>> cpContainer;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>> cpContent;
        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea;

        /// <summary>
        /// A flipped view puts the origin at the top-left with y growing downward.
        /// </summary>
        public override bool IsFlipped
        {
            get { 
                return true; 
            }
        }

        public override void ViewDidMoveToSuperview()
        {
            base.ViewDidMoveToSuperview();
            EPView.EPViewInternalUtils.viewDidMoveToSuperview(this.cpContainer.contents);       
        }

        /// <summary>
        /// The base handler runs only when the helper returns true. The same rule holds for the
        /// other mouse handlers below.
        /// </summary>
        public override void MouseUp(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseUp(this, this.cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseDown(this, this.cpContainer.contents, ev))
                base.MouseDown(ev);
        }
       
        public override void MouseEntered(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseEntered(this, this.cpContainer.contents, ev))
                base.MouseEntered(ev);
        }
       
        public override void MouseExited(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseExited(this, this.cpContainer.contents, ev))
                base.MouseExited(ev);
        }
       
        public override void MouseMoved(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseMoved(this, this.cpContainer.contents, ev))
                base.MouseMoved(ev);
        }
       
        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);
            if (EPView.EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        public override void ScrollWheel(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.scrollWheel(this, this.cpContainer.contents, ev))
                base.ScrollWheel(ev);
        }

        /// <summary>
        /// Returning null makes this view and all its subviews invisible to clicks, so the click
        /// goes to whatever lies behind it.
        /// </summary>
        public override NSView HitTest(CGPoint p)
        {
            if (this.hitTestVisible.contents)
                return base.HitTest(p);
            return null;
        }

        /// <summary>
        /// Not opaque, so AppKit also draws the views behind this one where the overlay is
        /// transparent.
        /// </summary>
        public override bool IsOpaque
        {
            get {
                return false;
            }
        }

        /// <summary>
        /// Base runs first. The helper is given the ref cell itself so it can store a new tracking
        /// area in place of the old one.
        /// </summary>
        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();
            EPView.EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, this.trackingArea);
        }

        /// <summary>
        /// The first click on an inactive window is delivered to the view instead of being used
        /// only to activate the window.
        /// </summary>
        public override bool AcceptsFirstMouse(NSEvent _arg1)
        {
            return true;
        }

        /// <summary>
        /// A drag that starts in this view never moves the window. The dragsWindow flag is not read
        /// here.
        /// </summary>
        public override bool MouseDownCanMoveWindow
        {
            get {
                return false;
            }
        }

        /// <summary>
        /// The base frame is set before observers are notified, so they see the view already
        /// resized. Width is pushed before height, so a width subscriber still sees the previous
        /// height. A None container is null here, and then nothing is published.
        /// </summary>
        public override CGRect Frame
        {
            set {
                base.Frame = value;
                var container = this.cpContainer.contents;
                if (container != null)
                {
                    var c = container.Value;
                    c.actualWidth.OnNext(value.Width);
                    c.actualHeight.OnNext(value.Height);
                }
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>  EPView.IEPView.CPContainer
        {
            get {
                return this.cpContainer.contents;
            }
            set {
                this.cpContainer.contents = value;
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>  EPView.IEPView.CPContent
        {
            get {
                return this.cpContent.contents;
            }
            set {
                this.cpContent.contents = value;
            }
        }

        bool EPView.IEPView.HitTestVisible 
        {
            get {
                return this.hitTestVisible.contents;
            }
            set {
                this.hitTestVisible.contents = value;
            }
        }

        bool EPView.IEPView.DragsWindow
        {
            get {
                return this.dragsWindow.contents;
            }
            set {
                this.dragsWindow.contents = value;
            }
        }

        NSView EPView.IEPView.NSView 
        {
            get {
                return this;
            }
        }
    }

    /// <summary>
    /// Same forwarding as EPNSView. Wheel events are not overridden here and keep NSScrollView's
    /// own scrolling.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class EPScrollView : NSScrollView, EPView.IEPView
    {
        internal FSharpRef<bool> hitTestVisible;
        internal FSharpRef<bool> dragsWindow;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>> cpContainer;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>> cpContent;
        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea;

        public override bool IsFlipped
        {
            get { 
                return true; 
            }
        }

        public override void MouseUp(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseUp(this, this.cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseDown(this, this.cpContainer.contents, ev))
                base.MouseDown(ev);
        }
       
        public override void MouseEntered(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseEntered(this, this.cpContainer.contents, ev))
                base.MouseEntered(ev);
        }
       
        public override void MouseExited(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseExited(this, this.cpContainer.contents, ev))
                base.MouseExited(ev);
        }
       
        public override void MouseMoved(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseMoved(this, this.cpContainer.contents, ev))
                base.MouseMoved(ev);
        }
       
        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);
            if (EPView.EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        public override NSView HitTest(CGPoint p)
        {
            if (this.hitTestVisible.contents)
                return base.HitTest(p);
            return null;
        }

        public override bool IsOpaque
        {
            get {
                return false;
            }
        }

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();
            EPView.EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, this.trackingArea);
        }

        public override bool AcceptsFirstMouse(NSEvent _arg1)
        {
            return true;
        }

        public override bool MouseDownCanMoveWindow
        {
            get {
                return false;
            }
        }

        public override CGRect Frame
        {
            set {
                base.Frame = value;
                var container = this.cpContainer.contents;
                if (container != null)
                {
                    var c = container.Value;
                    c.actualWidth.OnNext(value.Width);
                    c.actualHeight.OnNext(value.Height);
                }
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>  EPView.IEPView.CPContainer
        {
            get {
                return this.cpContainer.contents;
            }
            set {
                this.cpContainer.contents = value;
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>  EPView.IEPView.CPContent
        {
            get {
                return this.cpContent.contents;
            }
            set {
                this.cpContent.contents = value;
            }
        }

        bool EPView.IEPView.HitTestVisible 
        {
            get {
                return this.hitTestVisible.contents;
            }
            set {
                this.hitTestVisible.contents = value;
            }
        }

        bool EPView.IEPView.DragsWindow
        {
            get {
                return this.dragsWindow.contents;
            }
            set {
                this.dragsWindow.contents = value;
            }
        }

        NSView EPView.IEPView.NSView 
        {
            get {
                return this;
            }
        }
    }

    /// <summary>
    /// Same forwarding as EPNSView, applied to a combo box.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class EPComboBox : NSComboBox, EPView.IEPView
    {
        internal FSharpRef<bool> hitTestVisible;
        internal FSharpRef<bool> dragsWindow;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>> cpContainer;
        internal FSharpRef<FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>> cpContent;
        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea;

        public override bool IsFlipped
        {
            get { 
                return true; 
            }
        }

        public override void MouseUp(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseUp(this, this.cpContainer.contents, ev))
                base.MouseUp(ev);
        }

        public override void MouseDown(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseDown(this, this.cpContainer.contents, ev))
                base.MouseDown(ev);
        }
       
        public override void MouseEntered(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseEntered(this, this.cpContainer.contents, ev))
                base.MouseEntered(ev);
        }
       
        public override void MouseExited(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseExited(this, this.cpContainer.contents, ev))
                base.MouseExited(ev);
        }
       
        public override void MouseMoved(NSEvent ev)
        {
            if (EPView.EPViewInternalUtils.mouseMoved(this, this.cpContainer.contents, ev))
                base.MouseMoved(ev);
        }
       
        public override void MouseDragged(NSEvent ev)
        {
            base.MouseDragged(ev);
            if (EPView.EPViewInternalUtils.mouseDragged(this, cpContainer.contents, ev))
                base.MouseDragged(ev);
        }

        public override NSView HitTest(CGPoint p)
        {
            if (this.hitTestVisible.contents)
                return base.HitTest(p);
            return null;
        }

        public override bool IsOpaque
        {
            get {
                return false;
            }
        }

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();
            EPView.EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, this.trackingArea);
        }

        public override bool AcceptsFirstMouse(NSEvent _arg1)
        {
            return true;
        }

        public override bool MouseDownCanMoveWindow
        {
            get {
                return false;
            }
        }

        public override CGRect Frame
        {
            set {
                base.Frame = value;
                var container = this.cpContainer.contents;
                if (container != null)
                {
                    var c = container.Value;
                    c.actualWidth.OnNext(value.Width);
                    c.actualHeight.OnNext(value.Height);
                }
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>  EPView.IEPView.CPContainer
        {
            get {
                return this.cpContainer.contents;
            }
            set {
                this.cpContainer.contents = value;
            }
        }

        Microsoft.FSharp.Core.FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>  EPView.IEPView.CPContent
        {
            get {
                return this.cpContent.contents;
            }
            set {
                this.cpContent.contents = value;
            }
        }

        bool EPView.IEPView.HitTestVisible 
        {
            get {
                return this.hitTestVisible.contents;
            }
            set {
                this.hitTestVisible.contents = value;
            }
        }

        bool EPView.IEPView.DragsWindow
        {
            get {
                return this.dragsWindow.contents;
            }
            set {
                this.dragsWindow.contents = value;
            }
        }

        NSView EPView.IEPView.NSView 
        {
            get {
                return this;
            }
        }
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    static public class EPViewInternalUtils
    {
        /// <summary>
        /// The MarkHandled closure shares the caller's ref cell, so a handler that invokes it sets
        /// handled to true where the caller can read it.
        /// </summary>
        static internal CrossPlatformUI.MouseArgs makeMouseArgs(double x, double y, bool leftButtonPressed, FSharpRef<bool> handled)
        {
            return new CrossPlatformUI.MouseArgs(new CrossPlatformUI.Point(x, y), null, leftButtonPressed, new EPView.EPViewInternalUtils.MarkHandled(handled));
        }

        /// <summary>
        /// Converts a window-space event location into view-local coordinates with y measured from
        /// the top. For example, bounds at window (100, 50), frame height 200 and a click at window
        /// (130, 80) give x = 30 and y = 200 - 30 = 170. The button mask must equal exactly 1, so
        /// left plus right (3) counts as not pressed.
        /// </summary>
        static public CrossPlatformUI.MouseArgs evToArgs(NSView _this, FSharpRef<bool> handled, NSEvent ev)
        {
            var boundsInScreen = _this.ConvertRectToView(_this.Bounds, null);
            return makeMouseArgs((double)(ev.LocationInWindow.X - boundsInScreen.X), (double)(_this.Frame.Height - (ev.LocationInWindow.Y - boundsInScreen.Y)), (int)AppKit.NSEvent.CurrentPressedMouseButtons == 1, handled);
        }

        /// <summary>
        /// Drags are published on the same mouseMove subject as plain moves.
        /// </summary>
        static public bool mouseDragged(NSView _this, FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>> cpContainer, NSEvent ev)
        {
            FSharpRef<bool> handled = new FSharpRef<bool>(false);
            if (cpContainer != null)
            {
                var c = cpContainer.Value;
                // only send when the mouse is still in the view
                if (c.mouseMove.HasObservers && _this.Bounds.Contains(_this.ConvertPointFromView(ev.LocationInWindow, null)))
                {
                    // Event args are built only when someone is subscribed and the pointer is
                    // still inside the bounds, with the window point first converted into this
                    // view's coordinates. Drags outside the bounds are dropped.
                    c.mouseMove.OnNext(evToArgs(_this, handled, ev));
                }
            }
            return false;
        }

        /// <summary>
        /// F# function of unit to unit, passed to MouseArgs as the way to mark an event handled.
        /// </summary>
        [Serializable]
        internal sealed class MarkHandled : FSharpFunc<Unit, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpRef<bool> handled;
            [DebuggerNonUserCode]
            internal MarkHandled(FSharpRef<bool> handled)
            {
                this.handled = handled;
            }

            /// <summary>
            /// Returning null is how F# represents the unit value.
            /// </summary>
            public override Unit Invoke(Unit unitVar0)
            {
                this.handled.contents = true;
                return null;
            }
        }
    }

    /// <summary>
    /// Is used internally to enable standard code to execute and provides 
    /// functionality required by Cross Platform UI.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public interface IEPView
    {
        /// <summary>
        /// None (null) means the view has no cross-platform container, and then size changes are
        /// not published.
        /// </summary>
        FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>> CPContainer
        {
            get;
            set;
        }

        FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>> CPContent
        {
            get;
            set;
        }

        bool HitTestVisible
        {
            get;
            set;
        }

        bool DragsWindow
        { 
            get ;
            set;
        }

        /// <summary>
        /// Returns the instance itself, so F# code can reach the NSView API of any of the three
        /// view types through this interface.
        /// </summary>
        NSView NSView
        {
            get;
        }
    }
}
