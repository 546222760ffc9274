using AppKit;
using CoreGraphics;
using Microsoft.FSharp.Core;

namespace InkWindow
{
    public static partial class Mac
    {
        public static class Cursors
        {
            internal static NSCursor makeCursor(NSColor squareColor, NSColor circleColor) 
            {
                // Each cursor is a 30x30 image: a square filled with squareColor and a centred circle
                // filled with circleColor.
                var img = new NSImage(new CGSize(30, 30));
                // The flipped focus puts the origin at the top-left, so the rectangles below are
                // given in top-left coordinates.
                img.LockFocusFlipped(true);

                NSBezierPath squarePath = NSBezierPath.FromRect(new CGRect(0.0, 0.0, 30.0, 30.0));
                squareColor.Set();
                squarePath.Fill();

                // The circle is 80% of the side and inset by 10% on each edge: 30 * (1 - 0.8) / 2
                // = 3, so the oval is (3, 3, 24, 24).
                NSBezierPath circlePath = NSBezierPath.FromOvalInRect(new CGRect(30 * ((1.0 - 0.8) / 2.0), 30 * ((1.0 - 0.8) / 2.0), 0.8 * 30, 0.8 * 30));
                circleColor.Set();
                circlePath.Fill();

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
            public static FSharpOption<NSCursor> brushModeToCursor(ViewModel.BrushMode brushMode)
            {
                if (brushMode.IsCursor)
                    return null;
                else if (brushMode.IsPen)
                    return FSharpOption<NSCursor>.Some(pencil);
                else if (brushMode.IsHighlighter)
                    return FSharpOption<NSCursor>.Some(highlighter);
                else if (brushMode.IsEraser)
                    return FSharpOption<NSCursor>.Some(eraser);
                else
                    return null;
            }
        }
    }
}
