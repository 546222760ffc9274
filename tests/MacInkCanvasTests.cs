/*
 * Builds the Mac native ink canvas and cutout and checks them. The canvas is shown in a real
 * window and pointer lines are fed through Input. Strokes are read back through the canvas's F#
 * functions, and its stroke events are counted. The cutout is checked through its view's redraw
 * flag.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using AppKit;
using EpicPen.InkCanvas;
using Microsoft.FSharp.Core;
using Xunit;
using static CrossPlatformUI;
using static EpicPen.InkWindow;
using static EpicPen.Tests.MacViewTests;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    /// <summary>The native ink canvas and cutout of the Mac app, in a window of the stand-in.</summary>
    public class MacInkCanvasTests
    {
        /// <summary>
        /// Creates a 400×300 canvas with red ink and fading off, then sets pen size 4 and red. Its
        /// view is taken from the WPFElement in the third item and shown in a window of the same
        /// size, so input coordinates match canvas coordinates.
        /// </summary>
        private static Tuple<StandardInkCanvas, NSWindow> Canvas()
        {
            var made = global::InkWindow.Mac.createNativeInkCanvas(Window<NSKey>(1), new BehaviorSubject<ViewModel.Color>(new ViewModel.Color(255, 0, 0)),
                new BehaviorSubject<ViewModel.FadingInkMode>(ViewModel.FadingInkMode.Off), new BehaviorSubject<double>(1), 400, 300);
            var canvas = made.Item1;
            canvas.SetPenSize.Invoke(4);
            canvas.SetColor.Invoke(Colors.red);
            return Tuple.Create(canvas, Show((NSView)((Content<NSKey, NSImage>.WPFElement)made.Item3).Item, 400, 300));
        }

        [Fact]
        public void AnInkDragCollectsOneStrokeWithTheDraggedPointsAndPressures()
        {
            var (canvas, window) = Canvas();
            var collected = 0;
            canvas.StrokeCollected.Subscribe(_ => collected++);

            // The optional fourth word of a line is the pressure. The first stroke has none and is
            // recorded at 1.0.
            Input("down 10 10", "drag 50 40", "up 50 40");
            Input("down 100 100 0.25", "drag 120 100 0.75", "up 120 100");
            var strokes = canvas.GetStrokes.Invoke(null);
            // The window is closed before the asserts so that it does not stay open when one of
            // them fails.
            window.Close();

            Assert.Equal(2, collected);
            Assert.Equal(new[] { new Point(10, 10), new Point(50, 40) }, strokes[0].points.Select(p => p.point));
            Assert.Equal(new[] { 1.0, 1.0 }, strokes[0].points.Select(p => p.pressureFactor));
            Assert.Equal(new[] { 0.25, 0.75 }, strokes[1].points.Select(p => p.pressureFactor));
            // The thickness 4 comes from SetPenSize(4), and a pen stroke is not a highlighter.
            Assert.Equal(Tuple.Create(4.0, Colors.red, false), Tuple.Create(strokes[0].thickness, strokes[0].color, strokes[0].isHighlighter));
        }

        /// <summary>
        /// Turns each stroke into text (points with pressure, thickness, RGBA and the highlighter
        /// flag), so that loaded and returned strokes compare by value.
        /// </summary>
        private static string[] Described(Stroke[] strokes) => strokes.Select(s =>
            $"{string.Join(" ", s.points.Select(p => $"{p.point.X},{p.point.Y}@{p.pressureFactor}"))} {s.thickness} {s.color.R},{s.color.G},{s.color.B},{s.color.A} {s.isHighlighter}").ToArray();

        [Fact]
        public void AnEraseDragRemovesTheStrokesItCrossesAndLoadedStrokesComeBack()
        {
            var (canvas, window) = Canvas();
            var loaded = new[] {
                new Stroke(new[] { new StrokePoint(new Point(10, 50), 1), new StrokePoint(new Point(200, 50), 1) }, 4, Colors.red, false),
                new Stroke(new[] { new StrokePoint(new Point(10, 200), 0.5), new StrokePoint(new Point(200, 200), 0.5) }, 8, Colors.black, true),
            };
            var replaced = 0;
            var erased = 0;
            canvas.StrokesReplaced.Subscribe(_ => replaced++);
            canvas.StrokeErased.Subscribe(_ => erased++);

            canvas.SetStrokes.Invoke(loaded);
            var back = canvas.GetStrokes.Invoke(null);
            canvas.SetEditMode.Invoke(StandardInkCanvasEditMode.EraseByStroke);
            // A vertical drag at x=100 from y=10 to y=90 crosses the stroke at y=50 but not the
            // one at y=200.
            Input("down 100 10", "drag 100 30", "drag 100 70", "drag 100 90", "up 100 90");
            var left = canvas.GetStrokes.Invoke(null);
            window.Close();

            Assert.Equal(Described(loaded), Described(back));
            Assert.Equal(1, replaced);
            Assert.Equal(1, erased);
            // Only the second loaded stroke is left.
            Assert.Equal(Described(loaded).Skip(1), Described(left));
        }

        [Fact]
        public void TheCutoutRedrawsWhenItsInnerRectChanges()
        {
            var made = global::InkWindow.Mac.createNativeCutout(Window<NSKey>(1));
            var cutout = (NSView)((Content<NSKey, NSImage>.WPFElement)made.Item3).Item;
            // The flag is cleared first, so a true value can only come from the width change.
            cutout.NeedsDisplay = false;

            made.Item1.innerRectWidth.OnNext(120);

            Assert.True(cutout.NeedsDisplay);
        }
    }
}
