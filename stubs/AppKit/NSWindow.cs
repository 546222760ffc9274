// Stand-in for the macOS framework AppKit: windows keep frame (screen coordinates, bottom-left origin),
// level, style, content view, key and visible state, click-through and title, and are ordered front to back
// by level, then by the order they came to the front; screens come from the MACSTANDIN_SCREENS setting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSWindowLevel : long { Normal = 0, Floating = 3, Dock = 20, MainMenu = 24, Status = 25, PopUpMenu = 101, ScreenSaver = 1000 }

    [Flags]
    public enum NSWindowStyle : ulong { Borderless = 0, Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8 }

    public enum NSWindowTitleVisibility : long { Visible, Hidden }

    [Flags]
    public enum NSWindowCollectionBehavior : ulong { Default = 0, CanJoinAllSpaces = 1, MoveToActiveSpace = 2, FullScreenAuxiliary = 256 }

    public class NSWindowDelegate : NSObject
    {
    }

    public class NSWindow : NSResponder
    {
        /// <summary>The windows not closed, in the order they were made.</summary>
        internal static readonly List<NSWindow> All = new List<NSWindow>();
        internal static NSWindow Key;
        private static long lastOrder;

        private CGRect frame;
        private NSView contentView;
        private NSResponder firstResponder;
        private bool visible;
        internal long Order;

        public NSWindow()
        {
            All.Add(this);
            ContentView = new NSView();
        }

        public event EventHandler DidChangeBackingProperties, DidMove, WillClose, DidResignKey, DidBecomeKey, DidEndLiveResize;

        /// <summary>In screen coordinates: origin at the main screen's bottom-left, y up.</summary>
        public CGRect Frame => frame;

        /// <summary>Moves and sizes the window; the content view takes its whole size. Raises DidMove when the
        /// origin changes and DidChangeBackingProperties when the backing scale changes.</summary>
        public void SetFrame(CGRect frameRect, bool display)
        {
            var old = frame;
            var oldScale = BackingScaleFactor;
            frame = frameRect;
            contentView?.Resize(new CGRect(0, 0, frame.Width, frame.Height));
            Display.Dirty = true;
            if (old.X != frame.X || old.Y != frame.Y) DidMove?.Invoke(this, EventArgs.Empty);
            if (oldScale != BackingScaleFactor) DidChangeBackingProperties?.Invoke(this, EventArgs.Empty);
        }

        public NSView ContentView
        {
            get => contentView;
            set
            {
                if (contentView != null) contentView.ContentOf = null;
                contentView = value;
                value.RemoveFromSuperview();
                value.ContentOf = this;
                value.Resize(new CGRect(0, 0, frame.Width, frame.Height));
                value.MovedToWindow();
                Display.Dirty = true;
            }
        }

        /// <summary>The screen the window overlaps most, or null when it is on none.</summary>
        public NSScreen Screen => NSScreen.All
            .Select(s => (s, a: Overlap(s.Frame, frame))).Where(x => x.a > 0).OrderByDescending(x => x.a).Select(x => x.s).FirstOrDefault();

        private static double Overlap(CGRect a, CGRect b) =>
            Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X)) * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y));

        public NFloat BackingScaleFactor => (Screen ?? NSScreen.All[0]).BackingScaleFactor;

        public bool IsVisible
        {
            get => visible;
            set { if (value) OrderFront(); else OrderOut(null); }
        }

        public bool IsKeyWindow => Key == this;

        public bool IsOnActiveSpace => true;

        public void MakeKeyAndOrderFront(NSObject sender)
        {
            OrderFront();
            if (Key == this) return;
            var old = Key;
            Key = this;
            old?.DidResignKey?.Invoke(old, EventArgs.Empty);
            DidBecomeKey?.Invoke(this, EventArgs.Empty);
        }

        public void OrderFrontRegardless() => OrderFront();

        private void OrderFront()
        {
            visible = true;
            Order = ++lastOrder;
            Display.Dirty = true;
        }

        /// <summary>Hides the window; a key window stops being key.</summary>
        public void OrderOut(NSObject sender)
        {
            visible = false;
            Display.Dirty = true;
            if (Key == this) ResignKey();
        }

        internal void ResignKey()
        {
            Key = null;
            DidResignKey?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raises WillClose, hides the window and forgets it.</summary>
        public void Close()
        {
            WillClose?.Invoke(this, EventArgs.Empty);
            OrderOut(null);
            All.Remove(this);
        }

        /// <summary>The responder that gets the key events: the one made first responder, else the window.</summary>
        public NSResponder FirstResponder => firstResponder ?? this;

        /// <summary>A text view that stops being first responder raises its TextDidEndEditing.</summary>
        public bool MakeFirstResponder(NSResponder aResponder)
        {
            var old = firstResponder;
            firstResponder = aResponder;
            if (old != aResponder && old is NSText text) text.EndEditing();
            return true;
        }

        public bool IgnoresMouseEvents { get; set; }
        public string Title { get; set; } = "";
        public NSColor BackgroundColor { get; set; }
        public NSWindowLevel Level { get; set; }
        public NSWindowStyle StyleMask { get; set; } = NSWindowStyle.Titled;
        public NSWindowTitleVisibility TitleVisibility { get; set; }
        public NSWindowCollectionBehavior CollectionBehavior { get; set; }
        public bool TitlebarAppearsTransparent { get; set; }
        public bool IsOpaque { get; set; } = true;
        public bool MovableByWindowBackground { get; set; }
        public bool IsMovable { get; set; } = true;
        public bool HasShadow { get; set; } = true;
        public NFloat AlphaValue { get; set; } = 1;
        public string Identifier { get; set; }

        public void EnableCursorRects() { }
        public void InvalidateShadow() { }
    }

    /// <summary>
    /// The screens of MACSTANDIN_SCREENS, e.g. "1920x1080+0+0,1280x1024+1920+0@2": each "WxH+X+Y" with an
    /// optional "@SCALE", X and Y from the main (first) screen's top-left corner, y down. Unset: one
    /// 1920x1080 main screen, scale 1. Frames are AppKit's: origin at the main screen's bottom-left, y up.
    /// </summary>
    public class NSScreen : NSObject
    {
        internal static readonly NSScreen[] All = Parse(Environment.GetEnvironmentVariable("MACSTANDIN_SCREENS"));

        private NSScreen() { }

        public static NSScreen[] Screens => (NSScreen[])All.Clone();

        public CGRect Frame { get; private set; }
        public string LocalizedName { get; private set; }
        public NSDictionary DeviceDescription { get; private set; }
        public NFloat BackingScaleFactor { get; private set; }

        private static NSScreen[] Parse(string setting)
        {
            var specs = string.IsNullOrWhiteSpace(setting) ? new[] { "1920x1080+0+0" } : setting.Split(',');
            var screens = new List<NSScreen>();
            double mainHeight = 0;
            foreach (var spec in specs)
            {
                var m = Regex.Match(spec.Trim(), @"^(\d+)x(\d+)([+-]\d+)([+-]\d+)(?:@([\d.]+))?$");
                if (!m.Success) throw new FormatException("MACSTANDIN_SCREENS: not WxH+X+Y[@SCALE]: " + spec);
                double N(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
                if (screens.Count == 0) mainHeight = N(2);
                var number = screens.Count + 1;
                screens.Add(new NSScreen
                {
                    Frame = new CGRect(N(3), mainHeight - N(4) - N(2), N(1), N(2)),
                    LocalizedName = "Screen " + number,
                    BackingScaleFactor = (NFloat)(m.Groups[5].Success ? N(5) : 1),
                    DeviceDescription = NSDictionary.FromObjectsAndKeys(
                        new NSObject[] { new NSNumber(number) }, new NSObject[] { new NSString("NSScreenNumber") }),
                });
            }
            return screens.ToArray();
        }
    }
}
