using System;
using System.Reactive.Subjects;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;
using static CrossPlatformUI;
using static EpicPen.InkWindow;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    public class CaptureSurfaceTests
    {
        private static FSharpOption<Rect> Capture(double scale, double x1, double y1, double x2, double y2) =>
            CaptureSurface.pointsToCaptureRect(Window<int>(scale), Tuple.Create(new Point(x1, y1), new Point(x2, y2)));

        [Fact]
        public void ADragGivesTheRectInScaledPixelsAndAClickGivesNone()
        {
            var rect = Capture(2, 110, 70, 10, 20).Value;
            Assert.Equal((21, 41, 200, 100), (rect.x, rect.y, rect.width, rect.height));
            var onePoint = Capture(1, 5, 5, 6, 6).Value;
            Assert.Equal((1, 1), (onePoint.width, onePoint.height));
            Assert.Null(Capture(1, 5, 5, 5, 5));
            Assert.Null(Capture(2, 5, 5, 50, 5));
        }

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
            buttons.height.OnNext(FSharpOption<double>.Some(30));
            var reveal = createNewContainer<int, object>();
            var top = Label();
            var outline = createStrokeProperties();
            var outlines = ListModule.OfArray(new[] { Tuple.Create(outline, Tuple.Create(new BehaviorSubject<Point>(zeroPoint), new BehaviorSubject<Point>(zeroPoint)), false) });
            Tuple<double, double, TextAlignment> place(double x1, double y1, double x2, double y2, bool inside)
            {
                var start = new Point(x1, y1);
                var end = new Point(x2, y2);
                CaptureSurface.updateDrag(window, cutout, createNewContainer<int, object>(), buttons, reveal, top, Label(), outlines, new FSharpRef<bool>(false),
                    start, end, CaptureSurface.pointsToFRect(start, end), CaptureSurface.pointsToCaptureRect(window, Tuple.Create(start, end)), inside, null);
                return Tuple.Create(buttons.margin.Value.Item1, buttons.margin.Value.Item2, top.textAlignment.Value);
            }

            Assert.Equal(Tuple.Create(110.0, 150.0, TextAlignment.Right), place(100, 100, 200, 150, false));
            Assert.Equal(Tuple.Create(110.0, 120.0, TextAlignment.Right), place(100, 100, 200, 150, true));
            Assert.Equal(Tuple.Create(100.0, 70.0, TextAlignment.Left), place(200, 150, 100, 100, false));
            Assert.Equal(Tuple.Create(100.0, 100.0, TextAlignment.Left), place(200, 150, 100, 100, true));
            Assert.Equal("200, 100", top.text.Value);
            Assert.Equal((100.5, 100.5, 100.0, 50.0), (cutout.innerRectX.Value, cutout.innerRectY.Value, cutout.innerRectWidth.Value, cutout.innerRectHeight.Value));
            Assert.True(outline.visible.Value);

            place(100, 100, 100, 100, false);
            Assert.Equal("", top.text.Value);
            Assert.False(outline.visible.Value);
        }
    }
}
