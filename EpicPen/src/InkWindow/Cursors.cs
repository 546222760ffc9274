using AppKit;
using CoreGraphics;
using Microsoft.FSharp.Core;

namespace InkWindow
{
    public static partial class Mac
    {
        public static class Cursors
        {
            internal static NSCursor makeCursor(NSColor col1, NSColor col2) 
            {
                // Each cursor is a 30x30 image: a square filled with col1 and a centred circle
                // filled with col2.
                var img = new NSImage(new CGSize(30, 30));
                // The flipped focus puts the origin at the top-left, so the rectangles below are
                // given in top-left coordinates.
                img.LockFocusFlipped(true);

                NSBezierPath path1 = NSBezierPath.FromRect(new CGRect(0.0, 0.0, 30.0, 30.0));
                col1.Set();
                path1.Fill();

                // The circle is 80% of the side and inset by 10% on each edge: 30 * (1 - 0.8) / 2
                // = 3, so the oval is (3, 3, 24, 24).
                NSBezierPath path2 = NSBezierPath.FromOvalInRect(new CGRect(30 * ((1.0 - 0.8) / 2.0), 30 * ((1.0 - 0.8) / 2.0), 0.8 * 30, 0.8 * 30));
                col2.Set();
                path2.Fill();

                img.UnlockFocus();

                // The hotspot is the image centre, so ink lands at the middle of the circle.
                return new NSCursor(img, new CGPoint(15.0, 15.0));
            }

            public static NSCursor pencil
            {
                get;
            }
                = makeCursor(NSColor.Black, NSColor.FromRgba(1.0f, 1.0f, 1.0f, 0.8f));
            public static NSCursor highlighter
            {
                get;
            }
                = makeCursor(NSColor.FromRgba(1.0f, 1.0f, 0.0f, 0.5f), NSColor.FromRgba(0.0f, 0.0f, 0.0f, 0.0f));
            public static NSCursor eraser
            {
                get;
            }
                = makeCursor(NSColor.FromRgba(1.0f, 0.0f, 0.0f, 0.8f), NSColor.FromRgba(1.0f, 1.0f, 1.0f, 0.4f));

            /// <summary>
            /// Pen, Highlighter and Eraser get a cursor; Cursor and any other case give None
            /// (null).
            /// </summary>
            public static FSharpOption<NSCursor> brushModeToCursor(ViewModel.BrushMode _arg1)
            {
                if (_arg1.IsCursor)
                    return null;
                else if (_arg1.IsPen)
                    return FSharpOption<NSCursor>.Some(pencil);
                else if (_arg1.IsHighlighter)
                    return FSharpOption<NSCursor>.Some(highlighter);
                else if (_arg1.IsEraser)
                    return FSharpOption<NSCursor>.Some(eraser);
                else
                    return null;
            }
        }
    }
}
