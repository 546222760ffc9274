/*
 * Checks that a mouse drag on the shapes surface commits exactly one shape for each drag, in
 * whichever shape mode is current. The committed shape uses the tools' colour made opaque and the
 * medium pen width. The surface is built from subjects, and the mode subject is changed between
 * drags.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Xunit;
using ViewModel;
using static CrossPlatformUI;
using static EpicPen.Tests.Ui;
using static ShapesSurface;

namespace EpicPen.Tests
{
    public class ShapesSurfaceTests
    {
        [Fact]
        public void ADragOnTheSurfaceCommitsOneOpaqueShapeOfTheCurrentMode()
        {
            var mode = new BehaviorSubject<BrushMode>(BrushMode.Line);
            var committed = new List<Tuple<DrawnShape, CrossPlatformUI.Color, double, bool>>();
            // The surface is a Canvas content, and each committed shape is appended to committed.
            var surface = (Content<int, object>.Canvas) createShapesSurface<int, object>(mode, new BehaviorSubject<ViewModel.Color>(new ViewModel.Color(10, 20, 30)),
                Tools(BrushMode.Line), new BehaviorSubject<bool>(false), Into(committed), new BehaviorSubject<bool>(false), new BehaviorSubject<double>(1), OSType.MacOS, Into(new List<IDisposable>()));
            var c = surface.Item1;

            Drag(c, 10, 20, 30, 60);
            mode.OnNext(BrushMode.Rectangle);
            // A rectangle dragged from (30, 60) back to (10, 20) is stored with the top-left
            // corner (10, 20) and size 20×40.
            Drag(c, 30, 60, 10, 20);
            mode.OnNext(BrushMode.Ellipse);
            // The same box as an ellipse is stored as the centre (20, 40) with radii 10 and 20.
            Drag(c, 10, 20, 30, 60);
            mode.OnNext(BrushMode.Arrow);
            Drag(c, 0, 0, 100, 0);

            Assert.Equal(4, committed.Count);
            // Every shape has alpha 255, the tools' colour 10, 20, 30, and the float width of
            // PenSize.Medium.
            Assert.All(committed, s => Assert.Equal((255, 10, 20, 30, Core.penSizeToFloat.Invoke(PenSize.Medium)), (s.Item2.A, s.Item2.R, s.Item2.G, s.Item2.B, s.Item3)));
            var line = (DrawnShape.Line) committed[0].Item1;
            Assert.Equal((10.0, 20.0, 30.0, 60.0), (line.Item1.X, line.Item1.Y, line.Item2.X, line.Item2.Y));
            var rectangle = (DrawnShape.Rectangle) committed[1].Item1;
            Assert.Equal((10.0, 20.0, 20.0, 40.0), (rectangle.Item1.X, rectangle.Item1.Y, rectangle.Item2, rectangle.Item3));
            var ellipse = (DrawnShape.Ellipse) committed[2].Item1;
            Assert.Equal((20.0, 40.0, 10.0, 20.0), (ellipse.Item1.X, ellipse.Item1.Y, ellipse.Item2, ellipse.Item3));
            // The barbs point back from the tip, one on each side of the shaft.
            var arrow = (DrawnShape.Arrow) committed[3].Item1;
            Assert.Equal((0.0, 0.0, 100.0, 0.0), (arrow.Item1.X, arrow.Item1.Y, arrow.Item2.X, arrow.Item2.Y));
            // Equal x and opposite y make the barbs mirror each other across the horizontal shaft.
            Assert.True(arrow.Item3.X < 100 && arrow.Item4.X < 100);
            Assert.Equal(arrow.Item3.X, arrow.Item4.X, 6);
            Assert.Equal(-arrow.Item3.Y, arrow.Item4.Y, 6);
            Assert.NotEqual(0, arrow.Item3.Y);
        }
    }
}
