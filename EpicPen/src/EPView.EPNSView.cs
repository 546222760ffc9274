/*
 * Provides an AppKit view that hosts a cross-platform UI container and forwards mouse, scroll,
 * tracking-area and frame changes to helpers in EPViewInternalUtils. Its settings live in mutable
 * F# reference cells that the IEPView interface reads and writes. Each mouse override passes the
 * view, the current container option and the event to a helper, and calls the base handler only
 * when that helper returns true. Frame changes push the new width and height into the container's
 * observables. makeMouseArgs builds mouse arguments whose handled callback, MarkHandled, sets a
 * shared boolean cell to true so the caller can read it after dispatch.
 */
using System;
using System.Linq;
using AppKit;
using Microsoft.FSharp.Core;
using System.Reactive;
using System.Reactive.Subjects;
using CoreGraphics;
using System.Reactive.Linq;
using static CrossPlatformUI;
using System.Diagnostics;
using Unit = Microsoft.FSharp.Core.Unit;

[CompilationMapping(SourceConstructFlags.Module)]
static public partial class EPView
{
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class EPNSView : NSView, EPView.IEPView
    {
        /// <summary>
        /// Reference cells rather than plain fields, so a cell can be handed to a helper that
        /// updates it in place; trackingArea is passed this way in UpdateTrackingAreas.
        /// </summary>
        internal FSharpRef<bool> hitTestVisible = new FSharpRef<bool>(true);
        internal FSharpRef<bool> dragsWindow = new FSharpRef<bool>(false);
        /// <summary>
        /// A null contents value is the F# None option, meaning no container is attached yet.
        /// </summary>
        internal FSharpRef<FSharpOption<CrossPlatformUI.Container<NSKey,NSImage>>> cpContainer = new FSharpRef<FSharpOption<CrossPlatformUI.Container<NSKey, NSImage>>>(null);
        internal FSharpRef<FSharpOption<CrossPlatformUI.Content<NSKey,NSImage>>> cpContent = new FSharpRef<FSharpOption<CrossPlatformUI.Content<NSKey, NSImage>>>(null);
        internal FSharpRef<FSharpOption<NSTrackingArea>> trackingArea = new FSharpRef<FSharpOption<NSTrackingArea>>(null);

        /// <summary>
        /// Returning true gives a top-left origin with y growing downward in this view's
        /// coordinates.
        /// </summary>
        public override bool IsFlipped
        {
            get { 
                return true; 
            }
        }

        /// <summary>
        /// The container option is read at call time, so the helper receives None if no container
        /// has been assigned.
        /// </summary>
        public override void ViewDidMoveToSuperview()
        {
            base.ViewDidMoveToSuperview();
            EPView.EPViewInternalUtils.viewDidMoveToSuperview(this.cpContainer.contents);       
        }

        public override void MouseUp(NSEvent ev)
        {
            // The helper's boolean decides whether the event also goes to the base NSView
            // implementation.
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
        /// When hitTestVisible is false, returning null means neither this view nor its subviews
        /// receive the click, so it can reach views underneath.
        /// </summary>
        public override NSView HitTest(CGPoint p)
        {
            if (this.hitTestVisible.contents)
                return base.HitTest(p);
            return null;
        }

        /// <summary>
        /// Returning false tells AppKit that views behind this one must be drawn, so transparent
        /// areas show them.
        /// </summary>
        public override bool IsOpaque
        {
            get {
                return false;
            }
        }

        public override void UpdateTrackingAreas()
        {
            base.UpdateTrackingAreas();
            // The cell itself is passed, so the helper can replace the stored tracking area when
            // bounds change.
            EPView.EPViewInternalUtils.updateTrackingArea(this, cpContainer.contents, this.trackingArea);
        }

        /// <summary>
        /// Returning true delivers a click on an inactive window to this view, not only to window
        /// activation.
        /// </summary>
        public override bool AcceptsFirstMouse(NSEvent _)
        {
            return true;
        }

        /// <summary>
        /// Returning false keeps a mouse-down here from dragging the window through AppKit's
        /// default handling.
        /// </summary>
        public override bool MouseDownCanMoveWindow
        {
            get {
                return false;
            }
        }

        public override CGRect Frame
        {
            set {
                // The base frame is set first, so subscribers to the size observables see the view
                // already resized.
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

        /// <summary>
        /// Exposes the concrete view so callers holding the interface can add it to the AppKit
        /// hierarchy.
        /// </summary>
        NSView EPView.IEPView.NSView 
        {
            get {
                return this;
            }
        }

        void EPView.IEPView.SpecialDispose() => this.Dispose();
    }

    [CompilationMapping(SourceConstructFlags.Module)]
    static public partial class EPViewInternalUtils
    {
        static internal CrossPlatformUI.MouseArgs makeMouseArgs(double x, double y, bool leftButtonPressed, FSharpRef<bool> handled)
        {
            // The second MouseArgs argument is null, which is the F# None option for that field.
            return new CrossPlatformUI.MouseArgs(new CrossPlatformUI.Point(x, y), null, leftButtonPressed, new EPView.EPViewInternalUtils.MarkHandled(handled));
        }

        /// <summary>
        /// An F# unit-to-unit function object; invoking it sets the shared handled cell to true.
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

            public override Unit Invoke(Unit unitVar0)
            {
                this.handled.contents = true;
                // Null is how F# represents the unit value.
                return null;
            }
        }
    }
}
