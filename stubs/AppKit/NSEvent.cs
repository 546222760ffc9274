// Stand-in for the macOS framework AppKit: events as plain values made by the stand-in input device
// (AppKit/InputDevice.cs), the mouse-button state, global event monitors, and the key codes (real macOS
// virtual key codes).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSEventType : ulong
    {
        LeftMouseDown = 1, LeftMouseUp = 2, MouseMoved = 5, LeftMouseDragged = 6, MouseEntered = 8, MouseExited = 9,
        KeyDown = 10, KeyUp = 11, FlagsChanged = 12, ScrollWheel = 22,
    }

    /// <summary>One bit per event type: 1 &lt;&lt; NSEventType.</summary>
    [Flags]
    public enum NSEventMask : ulong
    {
        LeftMouseDown = 1 << 1, LeftMouseUp = 1 << 2, MouseMoved = 1 << 5, LeftMouseDragged = 1 << 6,
        KeyDown = 1 << 10, KeyUp = 1 << 11, FlagsChanged = 1 << 12, ScrollWheel = 1 << 22,
    }

    [Flags]
    public enum NSEventModifierMask : ulong
    {
        ShiftKeyMask = 1 << 17, ControlKeyMask = 1 << 18, AlternateKeyMask = 1 << 19, CommandKeyMask = 1 << 20,
        FunctionKeyMask = 1 << 23, DeviceIndependentModifierFlagsMask = 0xFFFF0000,
    }

    public enum NSKey : ulong
    {
        A = 0, S = 1, D = 2, F = 3, H = 4, G = 5, Z = 6, X = 7, C = 8, V = 9, B = 11, Q = 12, W = 13, E = 14, R = 15,
        Y = 16, T = 17, D1 = 18, D2 = 19, D3 = 20, D4 = 21, D6 = 22, D5 = 23, D9 = 25, D7 = 26, D8 = 28, D0 = 29,
        O = 31, U = 32, I = 34, P = 35, L = 37, J = 38, K = 40, N = 45, M = 46,
        Return = 36, Tab = 48, Space = 49, Delete = 51, Escape = 53, Command = 55, Shift = 56, Option = 58,
        Control = 59, Function = 63,
    }

    public delegate void GlobalEventHandler(NSEvent theEvent);

    public class NSEvent : NSObject
    {
        internal NSEvent() { }

        public NSEventType Type { get; internal set; }

        /// <summary>1 for a tablet point (a mouse event with a pressure), else 0.</summary>
        public short Subtype { get; internal set; }

        public float Pressure { get; internal set; }
        public CGPoint LocationInWindow { get; internal set; }
        public NSEventModifierMask ModifierFlags { get; internal set; }
        public ushort KeyCode { get; internal set; }
        public string Characters { get; internal set; }
        public string CharactersIgnoringModifiers { get; internal set; }
        public NFloat ScrollingDeltaY { get; internal set; }

        /// <summary>1 while the left button is down, else 0.</summary>
        public static nuint CurrentPressedMouseButtons { get; internal set; }

        internal static readonly List<Monitor> Monitors = new List<Monitor>();

        internal sealed class Monitor : NSObject
        {
            internal NSEventMask Mask;
            internal GlobalEventHandler Handler;
        }

        /// <summary>The handler gets the key events that reach no key window of this program.</summary>
        public static NSObject AddGlobalMonitorForEventsMatchingMask(NSEventMask mask, GlobalEventHandler handler)
        {
            var monitor = new Monitor { Mask = mask, Handler = handler };
            Monitors.Add(monitor);
            return monitor;
        }

    }
}
