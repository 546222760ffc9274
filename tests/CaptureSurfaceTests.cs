/*
 * Calls the capture-surface functions of the ink window directly, with no app process.
 * pointsToCaptureRect turns two drag points into a pixel rectangle or none. updateDrag places the
 * button strip and the size label beside or inside the rectangle and sets the cutout and outline.
 * A whole loadInkWindow, given a canvas and cutout built here, must report one screenshot when a
 * region is dragged and its copy button is clicked, and must then give back the pen.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using ViewModel;
using static CrossPlatformUI;
using static EpicPen.InkWindow;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    public class CaptureSurfaceTests
    {
        /// <summary>
        /// An F# None reaches C# as null, so a click or a zero-size drag shows up as a null option.
        /// </summary>
        private static FSharpOption<Rect> Capture(double scale, double x1, double y1, double x2, double y2) =>
            CaptureSurface.pointsToCaptureRect(Window<int>(scale), Tuple.Create(new Point(x1, y1), new Point(x2, y2)));

        [Fact]
        public void ADragGivesTheRectInScaledPixelsAndAClickGivesNone()
        {
            // Points (110,70) and (10,20) at scale 2 span 100x50 points, so 200x100 pixels. The
            // corner (10,20) scales to 20,40, and the expected rectangle starts one pixel further
            // on, at 21,41.
            var rect = Capture(2, 110, 70, 10, 20).Value;
            Assert.Equal((21, 41, 200, 100), (rect.x, rect.y, rect.width, rect.height));
            var onePoint = Capture(1, 5, 5, 6, 6).Value;
            Assert.Equal((1, 1), (onePoint.width, onePoint.height));
            // A drag with zero width or, as in the next line, zero height gives no rectangle, even
            // at scale 2.
            Assert.Null(Capture(1, 5, 5, 5, 5));
            Assert.Null(Capture(2, 5, 5, 50, 5));
        }

        /// <summary>
        /// A text block with fixed defaults, so the test can read back what updateDrag writes into
        /// its text and alignment subjects.
        /// </summary>
        private static TextBlock Label() => new TextBlock(new BehaviorSubject<string>(""), new BehaviorSubject<double>(12), new BehaviorSubject<FontWeight>(FontWeight.Bold),
            new BehaviorSubject<string>(""), new BehaviorSubject<CrossPlatformUI.Color>(Colors.black), new BehaviorSubject<TextAlignment>(TextAlignment.Left),
            new BehaviorSubject<VerticalTextAlignment>(VerticalTextAlignment.Top), new BehaviorSubject<Tuple<double, double>>(Tuple.Create(0.0, 0.0)),
            new BehaviorSubject<bool>(false), new BehaviorSubject<FSharpOption<double>>(null));

        [Fact]
        public void TheButtonStripSitsBesideTheRectOnTheDragsEndSideOrInsideItWhenAsked()
        {
            var window = Window<int>(2);
            var cutout = new CutoutController(new BehaviorSubject<CrossPlatformUI.Color>(Colors.black), new BehaviorSubject<double>(0), new BehaviorSubject<double>(0), new BehaviorSubject<double>(0), new BehaviorSubject<double>(0), null);
            var buttons = createNewContainer<int, object>();
            // The strip is 30 high, which the inside placements below subtract.
            buttons.height.OnNext(FSharpOption<double>.Some(30));
            var reveal = createNewContainer<int, object>();
            var top = Label();
            var outline = createStrokeProperties();
            var outlines = ListModule.OfArray(new[] { Tuple.Create(outline, Tuple.Create(new BehaviorSubject<Point>(zeroPoint), new BehaviorSubject<Point>(zeroPoint)), false) });
            // Every call gets fresh throwaway containers, but the buttons, top label, cutout and
            // outline are shared. Their values therefore show the last call.
            Tuple<double, double, TextAlignment> place(double x1, double y1, double x2, double y2, bool inside)
            {
                var start = new Point(x1, y1);
                var end = new Point(x2, y2);
                CaptureSurface.updateDrag(window, cutout, createNewContainer<int, object>(), buttons, reveal, top, Label(), outlines, new FSharpRef<bool>(false),
                    start, end, CaptureSurface.pointsToFRect(start, end), CaptureSurface.pointsToCaptureRect(window, Tuple.Create(start, end)), inside, null);
                return Tuple.Create(buttons.margin.Value.Item1, buttons.margin.Value.Item2, top.textAlignment.Value);
            }

            // Dragged down and right from 100,100 to 200,150, the strip sits at x 110 under the
            // bottom edge, y 150, with the label right-aligned. Placed inside, it moves up by its
            // height to y 120.
            Assert.Equal(Tuple.Create(110.0, 150.0, TextAlignment.Right), place(100, 100, 200, 150, false));
            Assert.Equal(Tuple.Create(110.0, 120.0, TextAlignment.Right), place(100, 100, 200, 150, true));
            // Dragged back up and left, the strip sits at the left edge, x 100, and above the top
            // edge at 70 (100 - 30), with the label left-aligned. Placed inside, it sits at y 100.
            Assert.Equal(Tuple.Create(100.0, 70.0, TextAlignment.Left), place(200, 150, 100, 100, false));
            Assert.Equal(Tuple.Create(100.0, 100.0, TextAlignment.Left), place(200, 150, 100, 100, true));
            // The label shows the size in scaled pixels: 100x50 points at scale 2.
            Assert.Equal("200, 100", top.text.Value);
            // The cutout is kept in points and offset by half a point from the drag's corner.
            Assert.Equal((100.5, 100.5, 100.0, 50.0), (cutout.innerRectX.Value, cutout.innerRectY.Value, cutout.innerRectWidth.Value, cutout.innerRectHeight.Value));
            Assert.True(outline.visible.Value);

            // A drag with no size clears the label and hides the outline.
            place(100, 100, 100, 100, false);
            Assert.Equal("", top.text.Value);
            Assert.False(outline.visible.Value);
        }

        [Fact]
        public void ARegionDraggedInAWindowIsCopiedWithItsScreenAndThePenComesBack()
        {
            // An F# function that drops its argument, used for every callback the window reports
            // through.
            FSharpFunc<T, Unit> ignore<T>() => FSharpFunc<T, Unit>.FromConverter(_ => null);
            BehaviorSubject<double> zero() => new BehaviorSubject<double>(0);
            var tools = Tools(BrushMode.Pen);
            var shots = new List<Tuple<FSharpOption<Tuple<Rect, ScreenInfo>>, bool>>();
            // A subject that never fires, standing in for the canvas's event streams.
            var none = new Subject<Unit>();
            var canvas = new StandardInkCanvas(ignore<InkCursor>(), ignore<EpicPen.InkCanvas.Stroke[]>(), ignore<CrossPlatformUI.Color>(), ignore<double>(), ignore<StandardInkCanvasEditMode>(), ignore<bool>(), null, null, null, null, none, none, none, null);
            var cutout = new CutoutController(new BehaviorSubject<CrossPlatformUI.Color>(Colors.black), zero(), zero(), zero(), zero(), null);
            // The window is loaded for one 800x600 screen named "screen" at scale 1. Every capture
            // request is recorded in shots.
            var loaded = loadInkWindow(new LoadInkWindowParams<int, object>(tools, 0, ignore<UndoState>(), new ScreenInfo("screen", new Rect(0, 0, 800, 600)), Into(shots), new BehaviorSubject<bool>(false), null, null,
                FSharpFunc<Tuple<Window<int>, BehaviorSubject<ViewModel.Color>, BehaviorSubject<double>, double, double>, Tuple<StandardInkCanvas, Container<int, object>, Content<int, object>>>.FromConverter(_ => Tuple.Create(canvas, createNewContainer<int, object>(), Content<int, object>.NewWPFElement("ink"))),
                FSharpFunc<Window<int>, Tuple<CutoutController, Container<int, object>, Content<int, object>>>.FromConverter(_ => Tuple.Create(cutout, createNewContainer<int, object>(), Content<int, object>.NewWPFElement("cutout"))),
                new Images.ImageProvider<object>(FSharpFunc<Tuple<CrossPlatformUI.Color, string>, object>.FromConverter(x => x)), null, 1, OSType.MacOS, new BehaviorSubject<bool>(false)));
            // Actions the window posts to its dispatcher run right away on the calling thread.
            loaded.window.dispatch.Subscribe(f => f.Invoke(null));
            // Finds a named element in the loaded content and unwraps its container, so mouse
            // events can be pushed into it.
            Container<int, object> named(string name) => unionField<Container<int, object>, int, object>(findNamed(name, loaded.content).Value);

            tools.BrushMode.OnNext(BrushMode.RegionCapture);
            Drag(named("captureDragGrid"), 100, 100, 300, 250);
            // At scale 1 the drag from 100,100 to 300,250 gives a 200x150 cutout.
            Assert.Equal((200.0, 150.0), (cutout.innerRectWidth.Value, cutout.innerRectHeight.Value));
            Thread.Sleep(20);
            named("captureCopyButton").mouseUp.OnNext(Mouse(10, 10, false));
            // The shot is awaited for up to two seconds rather than expected at once. If it never
            // comes, Assert.Single fails.
            SpinWait.SpinUntil(() => shots.Count > 0, 2000);

            var shot = Assert.Single(shots);
            // The reported rectangle starts at 101,101, the same one-pixel offset as in the app
            // test, and carries the screen it was taken on.
            Assert.Equal((101, 101, 200, 150, "screen", true), (shot.Item1.Value.Item1.x, shot.Item1.Value.Item1.y, shot.Item1.Value.Item1.width, shot.Item1.Value.Item1.height, shot.Item1.Value.Item2.freindlyName, shot.Item2));
            Assert.Equal(BrushMode.Pen, tools.BrushMode.Value);
        }
    }
}
