// Stand-in for the macOS input devices (mouse, tablet, keyboard, status bar, Dock) of AppKit: lines on
// standard input, one event each, handled in order on the main loop. Mouse events go to the topmost
// visible window under the point that takes mouse events, then through HitTest to a view (a press on no
// window of the app goes to another app: the key window stops being key); drags and the release go to the
// view that got the press; tracking areas report entering, leaving and moving; keys go
// to the key window's first responder, else to the global monitors. The README lists the commands.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    internal static class InputDevice
    {
        private static CGPoint pointer;
        private static NSView downView;
        private static NSWindow downWindow;

        /// <summary>Reads standard input on a thread of its own; the end of the input terminates the app.</summary>
        internal static void Start()
        {
            new Thread(() =>
            {
                for (var read = Console.In.ReadLine(); read != null; read = Console.In.ReadLine())
                {
                    var line = read.Trim();
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 2 && words[0] == "wait") Thread.Sleep(int.Parse(words[1], CultureInfo.InvariantCulture));
                    else if (words.Length > 0) MainLoop.Post(() => Handle(line, words));
                }
                MainLoop.Post(() => NSApplication.SharedApplication.Terminate(null));
            }) { IsBackground = true, Name = "input device" }.Start();
        }

        private static double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        internal static void Handle(string line, string[] w)
        {
            switch (w[0])
            {
                case "down":
                case "drag":
                case "up":
                case "move":
                    Mouse(w[0], Num(w[1]), Num(w[2]), w.Length > 3 ? (float)Num(w[3]) : null);
                    break;
                case "wheel":
                    Wheel(Num(w[1]));
                    break;
                case "key":
                    Key(w[1]);
                    break;
                case "type":
                    foreach (var c in line.Substring(5))
                    {
                        var code = KeyCode(char.ToLowerInvariant(c).ToString());
                        Send(new NSEvent { Type = NSEventType.KeyDown, KeyCode = code, Characters = c.ToString(), CharactersIgnoringModifiers = c.ToString() });
                        Send(new NSEvent { Type = NSEventType.KeyUp, KeyCode = code, Characters = c.ToString(), CharactersIgnoringModifiers = c.ToString() });
                    }
                    break;
                case "statusbar":
                    var button = NSStatusBar.Items.FirstOrDefault()?.Button;
                    if (button != null) NSApplication.SharedApplication.SendAction(button.Action, button.Target, button);
                    break;
                case "reopen":
                    var app = NSApplication.SharedApplication;
                    (app.Delegate as NSApplicationDelegate)?.ApplicationShouldHandleReopen(app, NSWindow.All.Any(x => x.IsVisible));
                    break;
                case "screen":
                    Display.Pass();
                    Display.Print();
                    break;
                default:
                    Console.Error.WriteLine("input: unknown command: " + line);
                    break;
            }
        }

        /// <summary>The topmost visible window under the screen point that takes mouse events.</summary>
        private static NSWindow WindowAt(CGPoint p) => NSWindow.All
            .Where(x => x.IsVisible && !x.IgnoresMouseEvents && x.Frame.Contains(p))
            .OrderByDescending(x => (long)x.Level).ThenByDescending(x => x.Order).FirstOrDefault();

        private static NSEvent MouseEvent(NSEventType type, NSWindow window, float? pressure) => new NSEvent
        {
            Type = type,
            LocationInWindow = new CGPoint(pointer.X - window.Frame.X, pointer.Y - window.Frame.Y),
            Subtype = (short)(pressure == null ? 0 : 1),
            Pressure = pressure ?? (NSEvent.CurrentPressedMouseButtons == 1 ? 1 : 0),
        };

        /// <summary>X and Y are points from the main screen's top-left corner.</summary>
        private static void Mouse(string what, double x, double y, float? pressure)
        {
            pointer = new CGPoint(x, NSScreen.All[0].Frame.Height - y);
            switch (what)
            {
                case "move":
                    Track(false, true);
                    break;
                case "down":
                    Track(false, false);
                    NSEvent.CurrentPressedMouseButtons = 1;
                    var window = WindowAt(pointer);
                    if (window == null)
                    {
                        NSWindow.Key?.ResignKey();
                        return;
                    }
                    var ev = MouseEvent(NSEventType.LeftMouseDown, window, pressure);
                    var view = window.ContentView.HitTest(ev.LocationInWindow);
                    var wasKey = window.IsKeyWindow;
                    if (!wasKey) window.MakeKeyAndOrderFront(null);
                    if (view == null || (!wasKey && !view.AcceptsFirstMouse(ev))) return;
                    downView = view;
                    downWindow = window;
                    if (view is NSText text && (text.Editable || text.Selectable)) window.MakeFirstResponder(text);
                    view.MouseDown(ev);
                    break;
                case "drag":
                    NSEvent.CurrentPressedMouseButtons = 1;
                    Track(true, false);
                    downView?.MouseDragged(MouseEvent(NSEventType.LeftMouseDragged, downWindow, pressure));
                    break;
                case "up":
                    NSEvent.CurrentPressedMouseButtons = 0;
                    var up = downView;
                    downView = null;
                    up?.MouseUp(MouseEvent(NSEventType.LeftMouseUp, downWindow, pressure));
                    Track(false, false);
                    break;
            }
        }

        /// <summary>Tells tracking areas' owners about the pointer: exits first, then entries, then moves.
        /// During a drag only areas EnabledDuringMouseDrag take part.</summary>
        private static void Track(bool dragging, bool moved)
        {
            var target = WindowAt(pointer);
            var changes = new System.Collections.Generic.List<(int order, NSTrackingArea area, NSEvent ev)>();
            foreach (var window in NSWindow.All.Where(x => x.IsVisible).ToArray())
                foreach (var view in Display.VisibleViews(window.ContentView))
                    foreach (var area in view.TrackingAreas())
                    {
                        if (dragging && !area.Options.HasFlag(NSTrackingAreaOptions.EnabledDuringMouseDrag)) continue;
                        var location = new CGPoint(pointer.X - window.Frame.X, pointer.Y - window.Frame.Y);
                        var rect = area.Options.HasFlag(NSTrackingAreaOptions.InVisibleRect) ? view.Bounds : area.Rect;
                        var inside = window == target && view.ConvertRectToView(rect, null).Contains(location);
                        NSEvent Ev(NSEventType t) => new NSEvent { Type = t, LocationInWindow = location };
                        if (inside != area.Inside)
                        {
                            area.Inside = inside;
                            if (area.Options.HasFlag(NSTrackingAreaOptions.MouseEnteredAndExited))
                                changes.Add(inside ? (1, area, Ev(NSEventType.MouseEntered)) : (0, area, Ev(NSEventType.MouseExited)));
                        }
                        else if (inside && moved && area.Options.HasFlag(NSTrackingAreaOptions.MouseMoved))
                            changes.Add((2, area, Ev(NSEventType.MouseMoved)));
                    }
            foreach (var (order, area, ev) in changes.OrderBy(c => c.order))
            {
                var owner = area.Owner as NSResponder;
                if (order == 0) owner?.MouseExited(ev);
                else if (order == 1) owner?.MouseEntered(ev);
                else owner?.MouseMoved(ev);
            }
        }

        private static void Wheel(double dy)
        {
            var window = WindowAt(pointer);
            if (window == null) return;
            var location = new CGPoint(pointer.X - window.Frame.X, pointer.Y - window.Frame.Y);
            window.ContentView.HitTest(location)?.ScrollWheel(new NSEvent
            {
                Type = NSEventType.ScrollWheel, LocationInWindow = location, ScrollingDeltaY = (NFloat)dy,
            });
        }

        /// <summary>"key MODS+KEY": FlagsChanged for each modifier, KeyDown and KeyUp of the key, FlagsChanged back to none.</summary>
        private static void Key(string spec)
        {
            var names = spec.ToLowerInvariant().Split('+');
            NSEventModifierMask flags = 0;
            ushort modifierCode = 0;
            foreach (var name in names.Take(names.Length - 1))
            {
                (NSEventModifierMask mask, NSKey code) = name switch
                {
                    "ctrl" or "control" => (NSEventModifierMask.ControlKeyMask, NSKey.Control),
                    "cmd" or "command" => (NSEventModifierMask.CommandKeyMask, NSKey.Command),
                    "shift" => (NSEventModifierMask.ShiftKeyMask, NSKey.Shift),
                    "alt" or "opt" or "option" => (NSEventModifierMask.AlternateKeyMask, NSKey.Option),
                    "fn" => (NSEventModifierMask.FunctionKeyMask, NSKey.Function),
                    _ => throw new FormatException("input: unknown modifier " + name),
                };
                flags |= mask;
                modifierCode = (ushort)code;
                Send(new NSEvent { Type = NSEventType.FlagsChanged, ModifierFlags = flags, KeyCode = modifierCode });
            }
            var key = names[names.Length - 1];
            var chars = key switch { "return" => "\r", "tab" => "\t", "space" => " ", "delete" => "\u007f", "escape" => "\u001b", _ => key };
            if (flags.HasFlag(NSEventModifierMask.ShiftKeyMask)) chars = chars.ToUpperInvariant();
            foreach (var type in new[] { NSEventType.KeyDown, NSEventType.KeyUp })
                Send(new NSEvent { Type = type, ModifierFlags = flags, KeyCode = KeyCode(key), Characters = chars, CharactersIgnoringModifiers = chars });
            if (flags != 0) Send(new NSEvent { Type = NSEventType.FlagsChanged, KeyCode = modifierCode });
        }

        /// <summary>The virtual key code of a key name: a letter, a digit, return, tab, space, delete or escape.</summary>
        private static ushort KeyCode(string name)
        {
            name = name switch { " " => "space", "\n" => "return", _ => name };
            if (name.Length == 1 && char.IsDigit(name[0])) name = "D" + name;
            return Enum.TryParse<NSKey>(name, true, out var key) ? (ushort)key : ushort.MaxValue;
        }

        /// <summary>Key events go to the key window (Command or Control key-downs first as key equivalents
        /// through its views), then to its first responder; with no visible key window, to the global monitors.</summary>
        private static void Send(NSEvent ev)
        {
            var window = NSWindow.Key;
            if (window == null || !window.IsVisible)
            {
                foreach (var monitor in NSEvent.Monitors.ToArray())
                    if (((ulong)monitor.Mask & (1UL << (int)ev.Type)) != 0) monitor.Handler(ev);
                return;
            }
            if (ev.Type == NSEventType.KeyDown
                && (ev.ModifierFlags & (NSEventModifierMask.CommandKeyMask | NSEventModifierMask.ControlKeyMask)) != 0
                && window.ContentView.PerformKeyEquivalent(ev)) return;
            var responder = window.FirstResponder;
            if (ev.Type == NSEventType.KeyDown) responder.KeyDown(ev);
            else if (ev.Type == NSEventType.KeyUp) responder.KeyUp(ev);
            else responder.FlagsChanged(ev);
        }
    }
}
