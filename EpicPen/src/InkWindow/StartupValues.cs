/*
 * Holds process-wide values built once on first use of the class: three cursors loaded by name, a
 * shared random generator and a mutable counter.
 */
using System;
using AppKit;

namespace InkWindow;

internal static class StartupValues {
    internal static readonly NSCursor PencilCursor = InkWindow.Mac.Cursors.loadCursor("Pencil");
    internal static readonly NSCursor HighlighterCursor = InkWindow.Mac.Cursors.loadCursor("highlighter");
    internal static readonly NSCursor EraserCursor = InkWindow.Mac.Cursors.loadCursor("eraser");
    internal static readonly Random RandomSource = new Random();
    /// <summary>
    /// Unlike the fields above it is not readonly, and it starts at zero.
    /// </summary>
    internal static int Serial;
}
