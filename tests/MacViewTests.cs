/*
 * Checks the Mac renderer that turns cross-platform containers into AppKit views. It covers layout
 * and styling, one child view per kind of content, layer animations, and mouse routing through
 * nested views with handled events. Show puts a view in a key window at the top-left of the first
 * screen. Input feeds pointer lines to InputDevice, so views receive real events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using AppKit;
using CoreGraphics;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Xunit;
using static CrossPlatformUI;
using static CrossPlatformToNativeUI;
using static EpicPen.Tests.Ui;

namespace EpicPen.Tests
{
    /// <summary>The Mac renderer and its views, driven by the stand-in's input device.</summary>
    public class MacViewTests
    {
        /// <summary>
        /// AppKit measures y from the bottom of the screen, so an origin of screen height minus
        /// height puts the window at the top-left. Making it key lets the fed input reach it.
        /// </summary>
        internal static NSWindow Show(NSView view, double width, double height)
        {
            var window = new NSWindow();
            window.SetFrame(new CGRect(0, NSScreen.Screens[0].Frame.Height - height, width, height), true);
            window.ContentView.AddSubview(view);
            window.MakeKeyAndOrderFront(null);
            return window;
        }

        /// <summary>
        /// Each line is passed both whole and split into its space-separated words.
        /// </summary>
        internal static void Input(params string[] lines)
        {
            foreach (var line in lines)
                InputDevice.Handle(line, line.Split(' '));
        }

        /// <summary>
        /// A container with a fixed width and height, the minimum the renderer needs to size a
        /// view.
        /// </summary>
        private static Container<NSKey, NSImage> Sized(double width, double height)
        {
            var c = createNewContainer<NSKey, NSImage>();
            c.width.OnNext(FSharpOption<double>.Some(width));
            c.height.OnNext(FSharpOption<double>.Some(height));
            return c;
        }

        [Fact]
        public void TheRendererAppliesAContainersPropertiesAndBuildsEachKindOfChild()
        {
            var grid = Sized(300, 200);
            // The first two margin values become the frame origin, (10, 20) in the assert below.
            grid.margin.OnNext(Tuple.Create(10.0, 20.0, 0.0, 0.0));
            grid.opacity.OnNext(0.5);
            grid.background.OnNext(FSharpOption<Color>.Some(Colors.red));
            var line = Shape.NewLine(createStrokeProperties(), Tuple.Create(new BehaviorSubject<Point>(zeroPoint), new BehaviorSubject<Point>(new Point(5, 5))));
            // A null dash array gives a solid outline.
            var noDashes = new StrokeProperties(new BehaviorSubject<bool>(true), new BehaviorSubject<double>(2), new BehaviorSubject<Color>(Colors.red), new BehaviorSubject<double[]>(null));
            var rectangle = Shape.NewRectangle(noDashes, Tuple.Create(new BehaviorSubject<Point>(new Point(10, 10)), new BehaviorSubject<Point>(new Point(100, 50))));
            var children = new BehaviorSubject<Content<NSKey, NSImage>[]>(new[] {
                Content<NSKey, NSImage>.NewCanvas(Sized(300, 200), new BehaviorSubject<Content<NSKey, NSImage>[]>(new[] { Content<NSKey, NSImage>.NewContentShape(line), Content<NSKey, NSImage>.NewContentShape(rectangle) })),
                Content<NSKey, NSImage>.NewTextBox(Sized(100, 30), createNewTextBox()),
                Content<NSKey, NSImage>.NewImage(Sized(16, 16), new BehaviorSubject<FSharpOption<BitmapImage<NSImage>>>(FSharpOption<BitmapImage<NSImage>>.Some(new BitmapImage<NSImage>(new NSImage(new CGSize(16, 16)))))),
                Content<NSKey, NSImage>.NewEllipse(Sized(40, 40)),
                Content<NSKey, NSImage>.NewRectangle(Sized(50, 20), new BehaviorSubject<double>(4)),
            });
            // The grid is rendered inside an 800×600 parent rectangle for a window with UI scale
            // 1.
            var view = (EPView.EPBareView)NativeUI.absContentNSView(Content<NSKey, NSImage>.NewGrid(grid, children), null,
                FSharpOption<CGRect>.Some(new CGRect(0, 0, 800, 600)), FSharpOption<Window<NSKey>>.Some(Window<NSKey>(1)), null);

            Assert.Equal(new CGRect(10, 20, 300, 200), view.Frame);
            Assert.Equal(0.5, (double)view.AlphaValue);
            // Red as RGBA components is 1, 0, 0, 1.
            Assert.Equal(new NFloat[] { 1, 0, 0, 1 }, view.Layer.BackgroundColor.Components);
            // The canvas becomes a ShapeCanvas. The text box becomes a bare view that wraps an
            // EPTextView, and the image becomes an EPImageView. The ellipse and the rectangle are
            // bare views that differ only in corner radius.
            Assert.Equal(new[] { typeof(ShapeCanvas), typeof(EPView.EPBareView), typeof(EPImageView), typeof(EPView.EPBareView), typeof(EPView.EPBareView) }, view.Subviews.Select(v => v.GetType()));
            // The line and the rectangle each get a CAShapeLayer with a path.
            Assert.Equal(2, view.Subviews[0].Layer.Sublayers.OfType<CoreAnimation.CAShapeLayer>().Count(layer => layer.Path != null));
            Assert.IsType<EPTextView>(view.Subviews[1].Subviews.Single());
            Assert.NotNull(((EPImageView)view.Subviews[2]).Image);
            // The 40×40 ellipse is rounded with half its side, 20. The rectangle uses its own
            // radius, 4.
            Assert.Equal(20, (double)view.Subviews[3].Layer.CornerRadius);
            Assert.Equal(4, (double)view.Subviews[4].Layer.CornerRadius);

            // Turning hitTestVisible off makes a hit test in the middle of the view return null.
            grid.visible.OnNext(false);
            grid.hitTestVisible.OnNext(false);
            Assert.True(view.Hidden);
            Assert.Null(view.HitTest(new CGPoint(50, 50)));
        }

        [Fact]
        public void AnimationsMoveAShapeToItsTargetAndScaleAViewInPlace()
        {
            var c = Sized(200, 100);
            c.margin.OnNext(Tuple.Create(10.0, 20.0, 0.0, 0.0));
            var view = (NSView)NativeUI.absContentNSView(Content<NSKey, NSImage>.NewEllipse(c), null,
                FSharpOption<CGRect>.Some(new CGRect(0, 0, 800, 600)), FSharpOption<Window<NSKey>>.Some(Window<NSKey>(1)), null);
            // Pushes one linear, one-second animation with no start value, then returns the target
            // of the layer's "position" animation, or the default point if there is none.
            CGPoint Animate(AnimationType type, double to)
            {
                c.animate.OnNext(Microsoft.FSharp.Collections.ListModule.Singleton(Tuple.Create(c, type, (FSharpOption<double>)null, to,
                    (FSharpOption<TimeSpan>)null, TimeSpan.FromSeconds(1), AnimationEase.Linear, (FSharpOption<FSharpFunc<Unit, Unit>>)null)));
                return view.Layer.Animations.TryGetValue("position", out var a) ? (CGPoint)((Foundation.NSValue)((CoreAnimation.CABasicAnimation)a).To).Value : default;
            }

            // With a margin of (10, 20), ShapeX to 50 targets (50, 20), and ShapeY to 60 targets
            // (10, 60).
            Assert.Equal(new CGPoint(50, 20), Animate(AnimationType.ShapeX, 50));
            Assert.Equal(new CGPoint(10, 60), Animate(AnimationType.ShapeY, 60));
            Animate(AnimationType.Zoom, 2);
            // Zoom scales around the view and leaves the layer frame at its original 10, 20, 200,
            // 100.
            Assert.Equal(new CGRect(10, 20, 200, 100), view.Layer.Frame);
        }

        [Fact]
        public void MouseEventsReachTheContainerAndAHandledOneIsNotPassedOn()
        {
            // Binds a container to a new bare view inside a 200×100 parent rectangle.
            EPView.EPBareView Bare(Container<NSKey, NSImage> c)
            {
                var v = new EPView.EPBareView();
                NativeUI.loadContainerProperties(c, Content<NSKey, NSImage>.NewWPFElement(v), new CGRect(0, 0, 200, 100), NativeUI.ViewOrWindow.NewView(v));
                return v;
            }
            var outer = Sized(200, 100);
            var inner = Sized(100, 50);
            // The inner view is offset by (20, 10) inside the outer one.
            inner.margin.OnNext(Tuple.Create(20.0, 10.0, 0.0, 0.0));
            var outerView = Bare(outer);
            outerView.AddSubview(Bare(inner));
            var window = Show(outerView, 200, 100);
            var innerDowns = new List<MouseArgs>();
            var outerDowns = new List<MouseArgs>();
            var moves = new List<MouseArgs>();
            inner.mouseDown.Subscribe(innerDowns.Add);
            outer.mouseDown.Subscribe(outerDowns.Add);
            inner.mouseMove.Subscribe(moves.Add);

            // A press at (30, 15) in the window is (10, 5) for the inner view, and the drag to
            // (40, 25) is (20, 15). The outer view sees the first press at (30, 15).
            Input("down 30 15", "drag 40 25", "up 40 25");
            // This second subscriber marks each press as handled, so the next press reaches the
            // inner view but not the outer one.
            inner.mouseDown.Subscribe(a => a.setHandled.Invoke(null));
            Input("down 30 15", "up 30 15");
            window.Close();

            Assert.Equal(new[] { new Point(10, 5), new Point(10, 5) }, innerDowns.Select(a => a.point));
            Assert.True(innerDowns[0].leftButtonDown);
            // Only the drag produces a move, and the release at the same point adds none.
            Assert.Equal(new Point(20, 15), moves.Single().point);
            Assert.Equal(new[] { new Point(30, 15) }, outerDowns.Select(a => a.point));
        }
    }
}
