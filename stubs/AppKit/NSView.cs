// Stand-in for the macOS framework AppKit: views keep frame, subviews, superview, hidden/alpha, layer,
// tracking areas and needs-display; coordinates convert as in AppKit (the superview's or window's
// coordinates, bottom-left origin unless a view IsFlipped); the default HitTest finds the topmost visible
// subview under a point. Drawing happens in the display pass (AppKit/Display.cs), not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public class NSView : NSResponder
    {
        private CGRect frame;
        private NSView superview;
        private readonly List<NSView> subviews = new List<NSView>();
        private readonly List<NSTrackingArea> trackingAreas = new List<NSTrackingArea>();
        private CALayer layer;
        private bool hidden, needsDisplay = true, wantsLayer;
        internal NSWindow ContentOf;
        internal Recording Drawn;

        public NSView() { Display.Dirty = true; }

        public static NSString BoundsChangedNotification { get; } = new NSString("NSViewBoundsDidChangeNotification");

        /// <summary>The frame in the superview's coordinates; setting it resizes the view (see SetFrameSize).</summary>
        public virtual CGRect Frame
        {
            get => frame;
            set => Resize(value);
        }

        /// <summary>(0, 0, frame size).</summary>
        public CGRect Bounds => new CGRect(0, 0, frame.Width, frame.Height);

        public void SetFrameSize(CGSize newSize) => Resize(new CGRect(frame.X, frame.Y, newSize.Width, newSize.Height));

        /// <summary>Moves and sizes the view: its layer follows, it needs display, and in a window its tracking areas update.</summary>
        internal void Resize(CGRect value)
        {
            if (value.Equals(frame)) return;
            var sized = value.Width != frame.Width || value.Height != frame.Height;
            frame = value;
            if (layer != null) layer.Frame = value;
            if (sized) NeedsDisplay = true;
            Display.Dirty = true;
            if (Window != null) UpdateTrackingAreas();
        }

        public virtual bool IsFlipped => false;
        public virtual bool IsOpaque => false;
        public virtual bool MouseDownCanMoveWindow => !IsOpaque;
        public virtual bool AcceptsFirstMouse(NSEvent theEvent) => false;
        public virtual void ViewDidMoveToSuperview() { }
        public virtual void DrawRect(CGRect dirtyRect) { }
        public virtual void UpdateTrackingAreas() { }

        /// <summary>AppKit's default: null when hidden or when the point (in the superview's coordinates) is
        /// outside the frame, else the topmost subview's hit, else this view.</summary>
        public virtual NSView HitTest(CGPoint aPoint)
        {
            if (hidden || !frame.Contains(aPoint)) return null;
            var local = FromSuper(aPoint);
            for (var i = subviews.Count - 1; i >= 0; i--)
            {
                var hit = subviews[i].HitTest(local);
                if (hit != null) return hit;
            }
            return this;
        }

        public bool Hidden
        {
            get => hidden;
            set { hidden = value; Display.Dirty = true; }
        }

        public NFloat AlphaValue { get; set; } = 1;

        public bool NeedsDisplay
        {
            get => needsDisplay;
            set { needsDisplay = value; if (value) Display.Dirty = true; }
        }

        public bool WantsLayer
        {
            get => wantsLayer;
            set { wantsLayer = value; _ = Layer; }
        }

        /// <summary>The backing layer: there when the view or an ancestor wants a layer, else null.</summary>
        public CALayer Layer
        {
            get
            {
                if (layer == null && (wantsLayer || superview?.Layer != null))
                    layer = new CALayer { AnchorPoint = default, Frame = frame, View = this };
                return layer;
            }
        }

        internal CALayer ExistingLayer => layer;

        public NSView Superview => superview;

        public NSView[] Subviews => subviews.ToArray();

        public NSWindow Window => superview != null ? superview.Window : ContentOf;

        public void AddSubview(NSView aView)
        {
            var before = aView.Window;
            aView.superview?.subviews.Remove(aView);
            subviews.Add(aView);
            aView.superview = this;
            aView.ViewDidMoveToSuperview();
            Display.Dirty = true;
            if (aView.Window != null && aView.Window != before) aView.MovedToWindow();
        }

        public void RemoveFromSuperview()
        {
            if (superview == null) return;
            superview.subviews.Remove(this);
            superview = null;
            ViewDidMoveToSuperview();
            Display.Dirty = true;
        }

        /// <summary>Lets the view and its subviews update their tracking areas in their new window.</summary>
        internal void MovedToWindow()
        {
            UpdateTrackingAreas();
            foreach (var v in subviews.ToArray()) v.MovedToWindow();
        }

        internal override NSResponder Next => (NSResponder)superview ?? ContentOf;

        // Coordinates: a view's own coordinates to its superview's (or, at the top, its window's) and back.
        private bool SameDirection => IsFlipped == (superview?.IsFlipped ?? false);

        internal CGPoint ToSuper(CGPoint p) =>
            new CGPoint(frame.X + p.X, SameDirection ? frame.Y + p.Y : frame.Y + frame.Height - p.Y);

        internal CGPoint FromSuper(CGPoint p) =>
            new CGPoint(p.X - frame.X, SameDirection ? p.Y - frame.Y : frame.Y + frame.Height - p.Y);

        internal CGPoint ToWindow(CGPoint p)
        {
            for (var v = this; v != null; v = v.superview) p = v.ToSuper(p);
            return p;
        }

        internal CGPoint FromWindow(CGPoint p)
        {
            var chain = new List<NSView>();
            for (var v = this; v != null; v = v.superview) chain.Insert(0, v);
            foreach (var v in chain) p = v.FromSuper(p);
            return p;
        }

        /// <summary>A null view means the window's coordinates.</summary>
        public CGPoint ConvertPointToView(CGPoint aPoint, NSView aView) =>
            aView == null ? ToWindow(aPoint) : aView.FromWindow(ToWindow(aPoint));

        public CGPoint ConvertPointFromView(CGPoint aPoint, NSView aView) =>
            FromWindow(aView == null ? aPoint : aView.ToWindow(aPoint));

        public CGRect ConvertRectToView(CGRect aRect, NSView aView)
        {
            var a = ConvertPointToView(aRect.Location, aView);
            var b = ConvertPointToView(new CGPoint(aRect.Right, aRect.Bottom), aView);
            return new CGRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        }

        public void AddTrackingArea(NSTrackingArea trackingArea)
        {
            trackingArea.View = this;
            trackingAreas.Add(trackingArea);
        }

        public void RemoveTrackingArea(NSTrackingArea trackingArea) => trackingAreas.Remove(trackingArea);

        public NSTrackingArea[] TrackingAreas() => trackingAreas.ToArray();

        public bool PostsBoundsChangedNotifications { get; set; }
        public NSShadow Shadow { get; set; }
        public string ToolTip { get; set; }
        public string Identifier { get; set; }
        public NSLayoutConstraint[] Constraints => Array.Empty<NSLayoutConstraint>();
        public void RemoveConstraints(NSLayoutConstraint[] constraints) { }
        public void InvalidateIntrinsicContentSize() { }
    }

    [Flags]
    public enum NSTrackingAreaOptions : ulong
    {
        MouseEnteredAndExited = 0x01, MouseMoved = 0x02, CursorUpdate = 0x04, ActiveWhenFirstResponder = 0x10,
        ActiveInKeyWindow = 0x20, ActiveInActiveApp = 0x40, ActiveAlways = 0x80, AssumeInside = 0x100,
        InVisibleRect = 0x200, EnabledDuringMouseDrag = 0x400,
    }

    /// <summary>A rectangle of a view that reports the pointer entering, leaving and moving in it to its owner.</summary>
    public class NSTrackingArea : NSObject
    {
        internal readonly CGRect Rect;
        internal readonly NSTrackingAreaOptions Options;
        internal readonly NSObject Owner;
        internal NSView View;
        internal bool Inside;

        public NSTrackingArea(CGRect rect, NSTrackingAreaOptions options, NSObject owner, NSDictionary userInfo)
        {
            Rect = rect;
            Options = options;
            Owner = owner;
            Inside = options.HasFlag(NSTrackingAreaOptions.AssumeInside);
        }
    }
}
